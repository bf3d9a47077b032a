// Stand-in for the Windows notification platform itself (the toast banner and the tray): keeps the
// toasts shown and raises their events as Windows would: Activated when the user clicks one,
// Dismissed (UserCanceled) when the user closes one, Dismissed (TimedOut) when its expiration time
// passes, Failed when its content is not a toast. UdcHost's console plays the user.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Windows.UI.Notifications;

namespace WindowsToast
{
    public static class ToastCenter
    {
        private static readonly object Lock = new object();
        private static readonly List<ToastNotification> Tray = new List<ToastNotification>();
        private static readonly Dictionary<ToastNotification, Timer> Timers = new Dictionary<ToastNotification, Timer>();

        /// <summary>Raised when a toast is put on screen (UdcHost prints it).</summary>
        public static event Action<ToastNotification> ToastShown;

        /// <summary>The toasts shown and not yet acted on, oldest first.</summary>
        public static IReadOnlyList<ToastNotification> Shown
        {
            get { lock (Lock) return Tray.ToList(); }
        }

        internal static void Show(ToastNotification toast)
        {
            if (toast == null) throw new ArgumentNullException(nameof(toast));
            var root = toast.Content.DocumentElement;
            if (root == null || root.TagName != "toast" || root.GetElementsByTagName("binding").Count == 0)
            {
                // Windows accepts the call and reports the bad payload through Failed.
                ThreadPool.QueueUserWorkItem(_ => toast.RaiseFailed(
                    new ArgumentException("The toast content is not a <toast> with a <visual><binding>.")));
                return;
            }
            lock (Lock)
            {
                // A toast with the same tag and group replaces the one shown.
                foreach (var old in Tray.Where(t => t.Tag == toast.Tag && t.Group == toast.Group).ToList()) Remove(old);
                Tray.Add(toast);
                if (toast.ExpirationTime.HasValue)
                {
                    var due = toast.ExpirationTime.Value - DateTimeOffset.Now;
                    if (due < TimeSpan.Zero) due = TimeSpan.Zero;
                    Timers[toast] = new Timer(_ => Expire(toast), null, due, Timeout.InfiniteTimeSpan);
                }
            }
            ToastShown?.Invoke(toast);
        }

        internal static void RemoveGroup(string group)
        {
            lock (Lock)
            {
                foreach (var toast in Tray.Where(t => t.Group == group).ToList()) Remove(toast);
            }
        }

        /// <summary>
        /// The user clicks the toast: the action button numbered <paramref name="button"/> (from 1,
        /// in document order) passes its arguments attribute, 0 the toast body its launch attribute.
        /// </summary>
        public static void Click(ToastNotification toast, int button)
        {
            string arguments;
            if (button <= 0)
            {
                arguments = toast.Content.DocumentElement.GetAttribute("launch");
            }
            else
            {
                var actions = toast.Content.GetElementsByTagName("action").Cast<Windows.Data.Xml.Dom.XmlElement>().ToList();
                if (button > actions.Count)
                    throw new ArgumentException($"the toast has {actions.Count} action button(s)");
                arguments = actions[button - 1].GetAttribute("arguments");
            }
            if (!Take(toast)) throw new InvalidOperationException("the toast is no longer shown");
            toast.RaiseActivated(arguments);
        }

        /// <summary>The user closes the toast (its X, or clears it from the tray).</summary>
        public static void Close(ToastNotification toast)
        {
            if (!Take(toast)) throw new InvalidOperationException("the toast is no longer shown");
            toast.RaiseDismissed(ToastDismissalReason.UserCanceled);
        }

        /// <summary>The toast's time is up: it leaves the screen without the user.</summary>
        public static void Expire(ToastNotification toast)
        {
            if (Take(toast)) toast.RaiseDismissed(ToastDismissalReason.TimedOut);
        }

        private static bool Take(ToastNotification toast)
        {
            lock (Lock)
            {
                if (!Tray.Contains(toast)) return false;
                Remove(toast);
                return true;
            }
        }

        private static void Remove(ToastNotification toast)
        {
            Tray.Remove(toast);
            if (Timers.TryGetValue(toast, out var timer))
            {
                timer.Dispose();
                Timers.Remove(toast);
            }
        }
    }
}
