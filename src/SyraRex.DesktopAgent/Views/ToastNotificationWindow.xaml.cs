/*
 * Shows a small notification at the bottom right of the primary work area that slides in, drains a
 * progress bar and fades out. A 100 ms timer runs 60 ticks, about six seconds. Expiry, the close
 * button and the action button each stop the timer and end in CloseSmoothly, which calls Close
 * once its 200 ms opacity fade completes.
 */
using System;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace SyraRex.DesktopAgent.Views;

public partial class ToastNotificationWindow : Window
{
    private readonly DispatcherTimer _timer;
    private int _ticksRemaining = 60;
    private Action? _actionCallback;

    public ToastNotificationWindow(string title, string message, string icon = "⚡", string actionText = "⚡ Open Quick Log", Action? onAction = null)
    {
        InitializeComponent();
        TxtTitle.Text = title;
        TxtMessage.Text = message;
        TxtIcon.Text = icon;
        BtnAction.Content = actionText;
        _actionCallback = onAction;

        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        _timer.Tick += Timer_Tick;
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        PositionAtBottomRight();

        // Play slide-up entrance animation
        if (Resources["SlideUpAnimation"] is Storyboard storyboard)
        {
            storyboard.Begin(this);
        }

        _timer.Start();
    }

    private void PositionAtBottomRight()
    {
        var workArea = SystemParameters.WorkArea;
        
        // Position in bottom-right corner with 16px margin from edges (aligned with primary screen)
        Left = workArea.Right - Width - 16;
        // WorkArea is in device-independent units and excludes the taskbar, so the declared Width
        // and Height keep the toast 16 units clear of it.
        Top = workArea.Bottom - Height - 16;
    }

    private void Timer_Tick(object? sender, EventArgs e)
    {
        _ticksRemaining--;
        // This is the percentage of ticks left. After 15 ticks the value is 45 / 60 × 100 = 75.
        PrgCountdown.Value = (_ticksRemaining / 60.0) * 100.0;

        if (_ticksRemaining <= 0)
        {
            _timer.Stop();
            CloseSmoothly();
        }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        _timer.Stop();
        CloseSmoothly();
    }

    private void BtnAction_Click(object sender, RoutedEventArgs e)
    {
        _timer.Stop();
        // The callback runs before the fade starts, so it fires while the toast is still visible
        // for another 200 ms.
        _actionCallback?.Invoke();
        CloseSmoothly();
    }

    private void CloseSmoothly()
    {
        // Play smooth fade-out animation before closing
        var fadeOutAnimation = new DoubleAnimation(this.Opacity, 0, TimeSpan.FromMilliseconds(200));
        fadeOutAnimation.Completed += (s, e) => Close();
        this.BeginAnimation(OpacityProperty, fadeOutAnimation);
    }
}
