// Stand-in for Windows.UI.Notifications (the WinRT toast types) and Windows.Foundation's
// TypedEventHandler: a toast with its content, tag, group, expiration and the Activated,
// Dismissed and Failed events, which ToastCenter raises.
using System;
using Windows.Data.Xml.Dom;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.UI.Notifications
{
    using Windows.Foundation;

    public sealed class ToastNotification
    {
        public ToastNotification(XmlDocument content)
        {
            Content = content ?? throw new ArgumentNullException(nameof(content));
        }

        public XmlDocument Content { get; }
        public string Tag { get; set; } = "";
        public string Group { get; set; } = "";

        /// <summary>When the toast leaves the screen and the tray; null: it stays until acted on.</summary>
        public DateTimeOffset? ExpirationTime { get; set; }

        public bool ExpiresOnReboot { get; set; }

        public event TypedEventHandler<ToastNotification, object> Activated;
        public event TypedEventHandler<ToastNotification, ToastDismissedEventArgs> Dismissed;
        public event TypedEventHandler<ToastNotification, ToastFailedEventArgs> Failed;

        internal void RaiseActivated(string arguments) =>
            Activated?.Invoke(this, new ToastActivatedEventArgs(arguments));

        internal void RaiseDismissed(ToastDismissalReason reason) =>
            Dismissed?.Invoke(this, new ToastDismissedEventArgs(reason));

        internal void RaiseFailed(Exception error) =>
            Failed?.Invoke(this, new ToastFailedEventArgs(error));
    }

    public sealed class ToastActivatedEventArgs
    {
        internal ToastActivatedEventArgs(string arguments) { Arguments = arguments ?? ""; }

        /// <summary>The clicked action's arguments attribute, or the toast's launch attribute.</summary>
        public string Arguments { get; }
    }

    public enum ToastDismissalReason
    {
        UserCanceled = 0,
        ApplicationHidden = 1,
        TimedOut = 2
    }

    public sealed class ToastDismissedEventArgs
    {
        internal ToastDismissedEventArgs(ToastDismissalReason reason) { Reason = reason; }

        public ToastDismissalReason Reason { get; }
    }

    public sealed class ToastFailedEventArgs
    {
        internal ToastFailedEventArgs(Exception errorCode) { ErrorCode = errorCode; }

        public Exception ErrorCode { get; }
    }
}
