/*
 * Reads the current user's Windows toast notification settings from the registry under the user's
 * SID and reports each as "enabled" or "disabled". GetAppNotificationSettings checks the per-app
 * key for the running executable, and GetGlobalNotificationSettings checks the system-wide toast
 * switch. Both start from "disabled" and switch only on the registry values they accept.
 */
using System.Diagnostics;
using System.Security.Principal;
using PluginUtilities;

namespace Evritra.MessagingPlugin.Providers
{
    public class SettingsProvider
    {
        internal virtual string GetAppNotificationSettings()
        {
            var appNotificationSettings = "disabled";
            // Without a main module path there is no per-app key to read, so the result stays
            // disabled.
            string pathWithExt = Process.GetCurrentProcess().MainModule?.FileName;
            if (pathWithExt == null)
            {
                return appNotificationSettings;
            }

            // The key name uses the executable's full path with backslashes turned into forward
            // slashes.
            var settingKey = UserIdentity.GetSid(WindowsIdentity.GetCurrent()) + @"\SOFTWARE\Microsoft\Windows\CurrentVersion\Notifications\Settings\" + pathWithExt.Replace("\\", "/");
            // Any nonzero value, including -1, counts as enabled; only 0 keeps it disabled.
            if (RegistryUtility.GetValue("Enabled", settingKey, "USER") != 0)
            {
                appNotificationSettings = "enabled";
            }

            PluginHostSingleton.LogDebug($"Notification AppSettings  {appNotificationSettings}", nameof(GetAppNotificationSettings));
            return appNotificationSettings;
        }

        internal virtual string GetGlobalNotificationSettings()
        {
            var globalNotificationSettings = "disabled";

            var settingKey = UserIdentity.GetSid(WindowsIdentity.GetCurrent()) + @"\SOFTWARE\Microsoft\Windows\CurrentVersion\PushNotifications";
            int toastEnabled = RegistryUtility.GetValue("ToastEnabled", settingKey, "USER");

            // Both -1, logged as not set, and 1 count as enabled. 0 or any other value leaves it
            // disabled.
            if (toastEnabled == -1)
            {
                globalNotificationSettings = "enabled";
                PluginHostSingleton.LogDebug($"Notification GlobalSettings ToastEnabled value not set. result:{globalNotificationSettings}", nameof(GetGlobalNotificationSettings));
            }
            else if (toastEnabled == 1)
            {
                globalNotificationSettings = "enabled";
                PluginHostSingleton.LogDebug($"Notification AppSettings  {globalNotificationSettings}", nameof(GetGlobalNotificationSettings));
            }

            PluginHostSingleton.LogDebug($"Notification AppSettings  {globalNotificationSettings}", nameof(GetGlobalNotificationSettings));
            return globalNotificationSettings;
        }
    }
}
