using Microsoft.Win32;
using System;

namespace PluginUtilities
{
    /// <summary>
    /// Reads and writes values under a hive named as the plug-ins name it: "SYSTEM" is
    /// HKEY_LOCAL_MACHINE and "USER" is HKEY_USERS, where the sub key starts with the user's SID.
    /// </summary>
    public static class RegistryUtility
    {
        /// <summary>
        /// The value as an integer, or -1 when the key or value is absent or is not a number.
        /// </summary>
        public static int GetValue(string name, string subKey, string hive)
        {
            try
            {
                using (var key = GetHive(hive).OpenSubKey(subKey))
                {
                    var value = key?.GetValue(name);
                    return value == null ? -1 : Convert.ToInt32(value);
                }
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>
        /// The value as a string, or null when the key or value is absent.
        /// </summary>
        public static string GetStringValue(string name, string subKey, string hive)
        {
            try
            {
                using (var key = GetHive(hive).OpenSubKey(subKey))
                {
                    return key?.GetValue(name)?.ToString();
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Writes a string value, creating the key when missing; failures throw to the caller.
        /// </summary>
        public static void SetKeyValueString(string name, string value, string subKey, string hive)
        {
            using (var key = GetHive(hive).CreateSubKey(subKey))
            {
                key.SetValue(name, value, RegistryValueKind.String);
            }
        }

        private static RegistryKey GetHive(string hive)
        {
            switch (hive?.ToUpperInvariant())
            {
                case "SYSTEM":
                    return Registry.LocalMachine;
                case "USER":
                    return Registry.Users;
                default:
                    throw new ArgumentException("Unknown registry hive: " + hive, nameof(hive));
            }
        }
    }
}
