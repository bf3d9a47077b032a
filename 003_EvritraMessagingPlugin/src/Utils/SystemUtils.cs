/*
 * Detects whether the machine has rebooted since the last recorded session. The boot moment is
 * derived from system uptime and compared with a UTC time stored under the current user's
 * messaging plugin key in HKEY_USERS. IsNewBootSession reads both times, and
 * WriteNewBootSessionTime records the current one afterwards.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using PluginUtilities;

namespace Evritra.MessagingPlugin.Utils
{
    public class SystemUtils
    {
        [DllImport("kernel32")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern ulong GetTickCount64();

        /// <summary>
        /// The result is recomputed on every call, so successive calls can differ by milliseconds,
        /// which is why IsNewBootSession allows a tolerance. It returns DateTime.MinValue if the
        /// native call fails.
        /// </summary>
        public static DateTime GetLastBootTime()
        {
            try
            {
                // GetTickCount64 returns milliseconds since system boot
                TimeSpan uptime = TimeSpan.FromMilliseconds(GetTickCount64());
                return DateTime.UtcNow - uptime;
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogError("Unable to get boot time from system", ex.Message);
                return DateTime.MinValue;
            }
        }
        public static bool WriteNewBootSessionTime(DateTime bootTime)
        {
            try
            {
                
                var currentUser = System.Security.Principal.WindowsIdentity.GetCurrent();
                string userMessagingPluginRegistryPath = UserIdentity.GetSid(currentUser) + "\\SOFTWARE\\Evritra\\UDC\\Plugins\\MessagingPlugin";
                currentUser.Dispose();
                // Stored as UTC in the "s" pattern, which has no zone marker.
                // ReadBootSessionTimeFromRegistry therefore restores the Utc kind itself.
                RegistryUtility.SetKeyValueString("SystemBootTime", bootTime.ToUniversalTime().ToString("s"), userMessagingPluginRegistryPath, "USER");
                return true;
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogError("Unable to write new boot session time", ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Returns true when nothing is stored or the times differ by more than one minute. For
        /// example, a stored 10:00:00 against a current 10:00:30 gives 0.5 and returns false, while
        /// a 2-minute gap returns true.
        /// </summary>
        public static bool IsNewBootSession()
        {
            DateTime currentBootTime = GetLastBootTime();
            DateTime storedBootTime = ReadBootSessionTimeFromRegistry();

            if (storedBootTime == DateTime.MinValue)
            {
                return true;
            }

            double timeDifference = Math.Abs((currentBootTime - storedBootTime).TotalMinutes);
            return timeDifference > 1;
        }

        public static DateTime ReadBootSessionTimeFromRegistry()
        {
            try
            {
                var currentUser = System.Security.Principal.WindowsIdentity.GetCurrent();
                string userMessagingPluginRegistryPath = UserIdentity.GetSid(currentUser) + "\\SOFTWARE\\Evritra\\UDC\\Plugins\\MessagingPlugin";
                currentUser.Dispose();
                var timeValue = RegistryUtility.GetStringValue("SystemBootTime", userMessagingPluginRegistryPath, "USER");
                if (!string.IsNullOrEmpty(timeValue) && DateTime.TryParse(timeValue, out DateTime storedTime))
                {
                    // Parsing yields an Unspecified kind, and marking it Utc keeps the subtraction
                    // in IsNewBootSession consistent with the UtcNow-based boot time.
                    return DateTime.SpecifyKind(storedTime, DateTimeKind.Utc);
                }

                return DateTime.MinValue;
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogError("Unable to read boot session time", ex.Message);
                return DateTime.MinValue;
            }
        }
    }
}
