using System.Windows;

namespace EvnoRex
{
    /// <summary>
    /// Shows the launcher's own pop-up notifications (ModernNotificationWindow) on the UI thread.
    /// </summary>
    public class WindowsNotificationService
    {
        public void ShowEventNotification(string title, string message, string eventType, string? imageUrl = null)
        {
            // Without a running Application, the notification is dropped silently.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
                return;

            // BeginInvoke returns at once, so this can be called from any thread. Window errors
            // are logged on the UI thread and never reach the caller.
            dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    new ModernNotificationWindow(title, message, eventType, this, imageUrl).Show();
                }
                catch (Exception ex)
                {
                    LauncherLogger.LogError("Error showing notification", ex);
                }
            }));
        }

        public void ShowLauncherNotification(string title, string message)
        {
            ShowEventNotification(title, message, "launcher");
        }
    }
}
