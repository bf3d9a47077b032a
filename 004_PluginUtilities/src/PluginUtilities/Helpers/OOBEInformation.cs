/*
 * Works out when the machine was first set up. GetFirstRunDate returns the current time if the
 * setup status key reports audit boot. Otherwise it uses an OobeDate tag from the 64-bit HKLM
 * registry view. Failing that, it uses the creation time of a folder under the default user
 * profile path. Each registry helper opens and closes its own keys and swallows exceptions, and so
 * does the caller. If the fallback chain throws, the result is default(DateTime).
 */
using Microsoft.Win32;
using System;
using System.IO;

namespace PluginUtilities.Helpers
{
    public static class OOBEInformation
    {
        public static DateTime GetFirstRunDate()
        {
            // DateTime.MinValue, which is what comes back when any step throws.
            var returnDateTime = new DateTime();

            try
            {
                // Audit boot is checked first, so a machine in audit mode always reports now,
                // whatever the registry tag says.
                if (IsWindowsInAuditBoot())
                {
                    returnDateTime = DateTime.Now;
                }
                else if (!GetOobeDateFromUdcRegistry(ref returnDateTime))
                {
                    // An empty path from the helper makes GetCreationTime throw, so the catch
                    // leaves the result at MinValue.
                    returnDateTime = Directory.GetCreationTime(GetDefaultUserDocumentsPath());
                }
            }
            catch (Exception)
            {
            }

            return returnDateTime;
        }

        private static bool GetOobeDateFromUdcRegistry(ref DateTime oobeDate)
        {
            string rootKeyName = @"SOFTWARE\Evritra\UDC\Applicability\Tags";
            string rootKeyValueName = @"OobeDate";

            string value = ReadRegistryValue(RegistryHive.LocalMachine, rootKeyName, rootKeyValueName);
            // TryParse uses the current culture and resets oobeDate on failure, but the caller
            // then overwrites it with the folder fallback.
            if (!String.IsNullOrEmpty(value) && DateTime.TryParse(value, out oobeDate))
            {
                return true;
            }

            return false;
        }

        private static string ReadRegistryValue(RegistryHive hive, string subKey, string valueName)
        {
            // The 64-bit view reads the native hive even when the process runs as 32-bit.
            using (var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
            {
                using (var key = baseKey.OpenSubKey(subKey))
                {
                    // Yields null when the key is missing or the value is not a string, such as a
                    // DWORD.
                    return key?.GetValue(valueName) as string;
                }
            }
        }

        private static string GetDefaultUserDocumentsPath()
        {
            var returnPath = string.Empty;
            RegistryKey baseKey = null;
            RegistryKey subKey = null;
            try
            {
                baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

                subKey = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList");

                var profilePathFromRegistry = string.Empty;

                if (subKey != null)
                {
                    // A missing Default value throws on ToString, which the catch turns into an
                    // empty path.
                    profilePathFromRegistry = subKey.GetValue("Default").ToString();
                }

                // On 64-bit systems Documents is appended to the profile path; otherwise the
                // profile path itself is used.
                if (Environment.Is64BitOperatingSystem)
                {
                    returnPath = Path.Combine(profilePathFromRegistry, "Documents");
                }
                else
                {
                    returnPath = profilePathFromRegistry;
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                if (subKey != null)
                {
                    subKey.Close();
                }
                if (baseKey != null)
                {
                    baseKey.Close();
                }
            }

            return returnPath;
        }

        private static bool IsWindowsInAuditBoot()
        {
            int auditBootValue = 0;
            RegistryKey baseKey = null;
            RegistryKey subKey = null;
            try
            {
                baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

                subKey = baseKey.OpenSubKey(@"SYSTEM\\Setup\\Status");

                if (subKey != null)
                {
                  // The cast expects a DWORD; a value of another type throws, is caught, and
                  // leaves the flag at 0.
                  auditBootValue = (int) subKey.GetValue("AuditBoot", 0);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                if (subKey != null)
                {
                    subKey.Close();
                }
                if (baseKey != null)
                {
                    baseKey.Close();
                }
            }

            // Any nonzero AuditBoot value counts as audit mode.
            return auditBootValue != 0;
        }
    }
}
