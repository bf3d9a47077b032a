using System.Management;

namespace PluginUtilities.Helpers
{
    public static class OSArchitecture
    {
        /// <summary>
        /// Compares against the Architecture code WMI reports for ARM processors.
        /// </summary>
        public static bool IsArmArchitecture()
        {
            return GetOsArchitecture() == 0xC;
        }

        /// <summary>
        /// Reads only the first Win32_Processor instance; with no instance, Current throws.
        /// </summary>
        private static ushort GetOsArchitecture()
        {
            var scope = new ManagementScope();
            var query = new ObjectQuery("SELECT Architecture FROM Win32_Processor");
            var searcher = new ManagementObjectSearcher(scope, query);
            var col = searcher.Get();
            var enumerator = col.GetEnumerator();
            enumerator.MoveNext();

            var arch = (ushort) enumerator.Current["Architecture"];
            return arch;
        }
    }
}
