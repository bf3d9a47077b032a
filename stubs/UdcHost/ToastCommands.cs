// Stand-in for the user at the Windows toast platform: console verbs that list the toasts shown
// (stubs/WindowsToast), click one (its body or an action button, passing the arguments Windows
// passes), close one, or let one expire now; every toast put on screen is printed.
using System;
using System.Linq;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;
using WindowsToast;

namespace UdcHost
{
    public static class ToastCommands
    {
        private static bool _attached;

        /// <summary>Prints each toast as it is shown (by the host last started).</summary>
        public static void Attach(Host host)
        {
            if (_attached) return;
            _attached = true;
            ToastCenter.ToastShown += toast =>
                Host.Current?.Print($"[toast] shown #{ToastCenter.Shown.ToList().IndexOf(toast) + 1} {Describe(toast)}");
        }

        /// <summary>toasts: lists the toasts shown, numbered, with their text and action buttons.</summary>
        [ConsoleCommand("toasts")]
        public static void List(Host host, string rest)
        {
            var shown = ToastCenter.Shown;
            host.Print($"[toast] {shown.Count} toast(s) shown");
            for (int i = 0; i < shown.Count; i++)
            {
                host.Print($"[toast] #{i + 1} {Describe(shown[i])}");
                var actions = shown[i].Content.GetElementsByTagName("action").Cast<XmlElement>().ToList();
                for (int b = 0; b < actions.Count; b++)
                {
                    host.Print($"[toast]     button {b + 1} \"{actions[b].GetAttribute("content")}\": {actions[b].GetAttribute("arguments")}");
                }
            }
        }

        /// <summary>toast-click TOAST [BUTTON]: clicks the toast's body (launch arguments) or button 1, 2, ...</summary>
        [ConsoleCommand("toast-click")]
        public static void Click(Host host, string rest)
        {
            var words = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var toast = Find(words.FirstOrDefault());
            int button = words.Length > 1 ? int.Parse(words[1]) : 0;
            host.Print($"[toast] clicking {(button > 0 ? "button " + button : "the body")} of {toast.Tag}");
            ToastCenter.Click(toast, button);
        }

        /// <summary>toast-close TOAST: the user closes the toast.</summary>
        [ConsoleCommand("toast-close")]
        public static void Close(Host host, string rest)
        {
            var toast = Find(rest.Trim());
            host.Print($"[toast] closing {toast.Tag}");
            ToastCenter.Close(toast);
        }

        /// <summary>toast-expire TOAST: the toast's time runs out now.</summary>
        [ConsoleCommand("toast-expire")]
        public static void Expire(Host host, string rest)
        {
            var toast = Find(rest.Trim());
            host.Print($"[toast] expiring {toast.Tag}");
            ToastCenter.Expire(toast);
        }

        /// <summary>A toast by its number in the list, or by its tag.</summary>
        private static ToastNotification Find(string which)
        {
            var shown = ToastCenter.Shown;
            if (string.IsNullOrEmpty(which))
            {
                if (shown.Count == 1) return shown[0];
                throw new ArgumentException($"name the toast (number or tag); {shown.Count} shown");
            }
            if (int.TryParse(which, out int number) && number >= 1 && number <= shown.Count) return shown[number - 1];
            return shown.FirstOrDefault(t => string.Equals(t.Tag, which, StringComparison.OrdinalIgnoreCase))
                   ?? throw new ArgumentException($"no toast {which} shown");
        }

        private static string Describe(ToastNotification toast)
        {
            var texts = toast.Content.GetElementsByTagName("text").Select(t => t.InnerText);
            var launch = toast.Content.DocumentElement.GetAttribute("launch");
            return $"tag {toast.Tag} group {toast.Group} expires {toast.ExpirationTime?.ToString("u") ?? "never"}: "
                   + string.Join(" | ", texts) + (launch.Length > 0 ? $" (launch: {launch})" : "");
        }
    }
}
