using Microsoft.Win32;
using System;

namespace PluginUtilities
{
    public static class RegistryMonitorClass
    {
        /// <summary>
        /// Creates the sub key under the hive named as RegistryKey.Name gives it (for example
        /// "HKEY_USERS") when it is missing; true when the key exists afterwards.
        /// </summary>
        public static bool CreateRegPathIfDoesNotExists(string rootHive, string subPath)
        {
            RegistryHive hive;
            switch (rootHive?.ToUpperInvariant())
            {
                case "HKEY_LOCAL_MACHINE": hive = RegistryHive.LocalMachine; break;
                case "HKEY_USERS": hive = RegistryHive.Users; break;
                case "HKEY_CURRENT_USER": hive = RegistryHive.CurrentUser; break;
                case "HKEY_CLASSES_ROOT": hive = RegistryHive.ClassesRoot; break;
                default: throw new ArgumentException("Unknown registry hive: " + rootHive, nameof(rootHive));
            }
            using (var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
            using (var key = baseKey.CreateSubKey(subPath))
            {
                return key != null;
            }
        }
    }
}
