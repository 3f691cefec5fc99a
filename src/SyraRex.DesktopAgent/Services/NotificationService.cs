using System;
using System.Windows;
using SyraRex.DesktopAgent.Views;

namespace SyraRex.DesktopAgent.Services
{
    /// <summary>
    /// Shows toast notifications; their action button runs the callback that App hands in (open the floating widget).
    /// </summary>
    public static class NotificationService
    {
        private static Action? _onAction;

        public static void Initialize(Action onAction)
        {
            _onAction = onAction;
        }

        public static void ShowToast(string title, string message, string icon, string actionText = "⚡ Open Quick Log")
        {
            Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                new ToastNotificationWindow(title, message, icon, actionText, _onAction).Show();
            });
        }

        public static void ShowSavedToast(string message)
        {
            ShowToast("SyraRex Timesheet", message, "✓");
        }
    }
}
