using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using WinForms = System.Windows.Forms;

namespace SyraRex.DesktopAgent.Helpers
{
    /// <summary>
    /// Provides DPI-aware screen geometry using TransformToDevice.
    ///
    /// Critical: Screen.Bounds returns PHYSICAL (pixel) coordinates.
    /// WPF uses DIPs where 1 DIP = scale factor physical pixels.
    /// At 125% Windows scaling a 1920×1080 screen reports Bounds.Width == 2400,
    /// which would make the window 25% too wide and cause off-screen positioning.
    ///
    /// This helper converts all screen coordinates to WPF DIPs before passing
    /// them to WPF properties (Window.Top / Left / Width / Height).
    /// </summary>
    public static class ScreenHelper
    {
        // Win32 interop for HWND-level repositioning
        public static readonly IntPtr HWND_TOPMOST = new(-1);
        /// <summary>
        /// These flags are combined with bitwise OR for uFlags; SWP_NOACTIVATE keeps keyboard focus
        /// where it was.
        /// </summary>
        public const uint SWP_SHOWWINDOW = 0x0040;
        public const uint SWP_NOACTIVATE = 0x0010;

        [DllImport("user32.dll")]
        public static extern bool SetWindowPos(
            IntPtr hWnd, IntPtr hWndInsertAfter,
            int X, int Y, int cx, int cy, uint uFlags);

        // ── Geometry conversion ───────────────────────────────────────────

        /// <summary>
        /// Converts a physical-pixel screen rectangle (from Screen.Bounds) to
        /// WPF Device-Independent-Pixel coordinates.
        ///
        /// Divides X and Width by the horizontal DPI scale, and
        ///         Y and Height by the vertical DPI scale.
        /// </summary>
        public static (double left, double top, double width, double height)
            ToDipBounds(System.Drawing.Rectangle physicalBounds, Visual? visual = null)
        {
            // Scales start at 1.0, so without a visual, or with one not yet attached to a
            // presentation source, the physical values are returned unchanged.
            double scaleX = 1.0, scaleY = 1.0;

            if (visual != null)
            {
                var source = PresentationSource.FromVisual(visual);
                if (source?.CompositionTarget != null)
                {
                    // M11 and M22 hold the horizontal and vertical device scales; at 150% both are
                    // 1.5, so a bounds 3000 pixels wide becomes 2000 DIPs.
                    scaleX = source.CompositionTarget.TransformToDevice.M11;
                    scaleY = source.CompositionTarget.TransformToDevice.M22;
                }
            }

            // Guard: never divide by zero
            if (scaleX <= 0) scaleX = 1.0;
            if (scaleY <= 0) scaleY = 1.0;

            // Results are doubles and are not rounded, so fractional DIPs can occur, e.g. 1366 /
            // 1.25 = 1092.8.
            return (
                left:   physicalBounds.Left   / scaleX,
                top:    physicalBounds.Top    / scaleY,
                width:  physicalBounds.Width  / scaleX,
                height: physicalBounds.Height / scaleY
            );
        }

        /// <summary>
        /// Returns the primary work area in WPF DIPs.
        /// SystemParameters.WorkArea is already DIP-based.
        /// </summary>
        public static Rect GetPrimaryWorkAreaDip()
            => SystemParameters.WorkArea;
    }
}
