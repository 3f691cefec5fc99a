/*
 * Counts down before a shutdown and lets the user stop it. A one-second DispatcherTimer starts on
 * Loaded and runs the confirm callback when the count reaches zero. The cancel button, user
 * activity or the exemption button end the countdown with their own callback instead.
 * _isActionHandled lets at most one of the three callbacks run. Each path stops the timer and
 * closes the window before invoking its callback.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace SyraRex.DesktopAgent.Views;

public partial class ShutdownWarningWindow : Window
{
    private readonly Action _onConfirmedShutdown;
    private readonly Action _onCancelShutdown;
    private readonly Action<string> _onRequestExemption;

    private int _secondsRemaining = 300;
    private readonly DispatcherTimer _timer = new DispatcherTimer();
    private bool _isActionHandled = false;

    public ShutdownWarningWindow(int durationSeconds, Action onConfirmedShutdown, Action onCancelShutdown, Action<string> onRequestExemption)
    {
        InitializeComponent();
        // A zero or negative duration falls back to 300 seconds, which shows as 05:00.
        _secondsRemaining = durationSeconds > 0 ? durationSeconds : 300;
        _onConfirmedShutdown = onConfirmedShutdown;
        _onCancelShutdown = onCancelShutdown;
        _onRequestExemption = onRequestExemption;

        _timer.Interval = TimeSpan.FromSeconds(1);
        _timer.Tick += Timer_Tick;
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        UpdateCountdownDisplay();
        _timer.Start();
    }

    private void Timer_Tick(object? sender, EventArgs e)
    {
        // The display updates after the decrement. A 300-second count shows 05:00 on load and
        // 04:59 at the first tick, and reaches 00:00 on the tick that confirms the shutdown.
        _secondsRemaining--;
        UpdateCountdownDisplay();

        if (_secondsRemaining <= 0)
        {
            _timer.Stop();
            if (!_isActionHandled)
            {
                _isActionHandled = true;
                Close();
                _onConfirmedShutdown?.Invoke();
            }
        }
    }

    private void UpdateCountdownDisplay()
    {
        // For example, 125 seconds gives 2 minutes and 5 seconds, formatted as 02:05.
        int minutes = _secondsRemaining / 60;
        int seconds = _secondsRemaining % 60;
        TxtCountdown.Text = $"{minutes:D2}:{seconds:D2}";
    }

    private void Window_UserActivity(object sender, RoutedEventArgs e)
    {
        CancelWarning("User physical activity detected (keyboard/mouse)");
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        CancelWarning("User clicked 'I'm Still Working'");
    }

    private void CancelWarning(string reason)
    {
        // This guard stops a late tick, or a second input event, from firing another callback
        // after the window has already been closed.
        if (_isActionHandled) return;
        _isActionHandled = true;
        _timer.Stop();
        Close();
        _onCancelShutdown?.Invoke();
    }

    private void BtnExcludeToday_Click(object sender, RoutedEventArgs e)
    {
        if (_isActionHandled) return;
        _isActionHandled = true;
        _timer.Stop();
        Close();
        _onRequestExemption?.Invoke("User requested exemption from warning dialog");
    }
}
