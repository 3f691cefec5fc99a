/*
 * Keeps a cover window pinned over one screen's pixel bounds and at the top of the z-order.
 * PositionOnScreen has to run first. It stores the bounds in _bounds, sets the WPF position and
 * size, and pushes the native window onto those pixel bounds. EnsureTopmost reuses _bounds to put
 * the window back on top whenever it is deactivated.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using SyraRex.DesktopAgent.Helpers;

namespace SyraRex.DesktopAgent.Views;

public partial class SecondaryScreenCoverWindow : Window
{
    /// <summary>
    /// Physical-pixel bounds saved by PositionOnScreen and reused by EnsureTopmost, so re-pinning
    /// needs no new arguments.
    /// </summary>
    private System.Drawing.Rectangle _bounds;

    private const uint SWP_SHOWWINDOW = 0x0040;
    private const uint SWP_NOACTIVATE = 0x0010;
    private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

    public SecondaryScreenCoverWindow()
    {
        InitializeComponent();

        // Absolute Topmost constraint
        Topmost = true;

        // Deactivated is fired when focus is taken away from this window
        Deactivated += SecondaryScreenCoverWindow_Deactivated;
    }

    private void SecondaryScreenCoverWindow_Deactivated(object? sender, EventArgs e)
    {
        // Instant Z-Order push-to-top constraint on focus shift or deactivation
        EnsureTopmost();
    }

    public void PositionOnScreen(System.Drawing.Rectangle bounds)
    {
        _bounds = bounds;
        // WPF Left/Top/Width/Height take device-independent units, so the pixel rectangle is
        // converted for them, while the native call below keeps the raw pixels.
        var dipBounds = ScreenHelper.ToDipBounds(bounds, this);

        Left = dipBounds.left;
        Top = dipBounds.top;
        Width = dipBounds.width;
        Height = dipBounds.height;

        var helper = new WindowInteropHelper(this);
        // Creates the native handle if the window has not been shown yet, so SetWindowPos has a
        // valid target; SWP_NOACTIVATE places it without taking focus.
        helper.EnsureHandle();
        ScreenHelper.SetWindowPos(
            helper.Handle,
            ScreenHelper.HWND_TOPMOST,
            bounds.Left,
            bounds.Top,
            bounds.Width,
            bounds.Height,
            ScreenHelper.SWP_NOACTIVATE | ScreenHelper.SWP_SHOWWINDOW);
    }

    public void EnsureTopmost()
    {
        // Exceptions are swallowed so that a focus change never throws out of the Deactivated
        // handler.
        try
        {
            var helper = new WindowInteropHelper(this);
            if (helper.Handle != IntPtr.Zero)
            {
                ScreenHelper.SetWindowPos(
                    helper.Handle,
                    ScreenHelper.HWND_TOPMOST,
                    _bounds.Left,
                    _bounds.Top,
                    _bounds.Width,
                    _bounds.Height,
                    ScreenHelper.SWP_NOACTIVATE | ScreenHelper.SWP_SHOWWINDOW);
            }
            Topmost = true;
        }
        catch { }
    }
}
