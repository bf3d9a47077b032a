// Stand-in for Microsoft.Toolkit.Uwp.Notifications' ToastNotificationManagerCompat (the notifier
// and the notification history of the toast platform): toasts are kept by ToastCenter.
using System.Collections.Generic;
using Windows.UI.Notifications;
using WindowsToast;

namespace Microsoft.Toolkit.Uwp.Notifications
{
    public static class ToastNotificationManagerCompat
    {
        public static ToastNotifierCompat CreateToastNotifier() => new ToastNotifierCompat();

        public static ToastNotificationHistoryCompat History { get; } = new ToastNotificationHistoryCompat();
    }

    public class ToastNotifierCompat
    {
        internal ToastNotifierCompat() { }

        public void Show(ToastNotification notification) => ToastCenter.Show(notification);
    }

    public class ToastNotificationHistoryCompat
    {
        internal ToastNotificationHistoryCompat() { }

        /// <summary>Removes the group's toasts from the tray without raising their events.</summary>
        public void RemoveGroup(string group) => ToastCenter.RemoveGroup(group);

        /// <summary>The toasts in the tray: shown and not yet clicked, closed, expired or removed.</summary>
        public IReadOnlyList<ToastNotification> GetHistory() => ToastCenter.Shown;
    }
}
