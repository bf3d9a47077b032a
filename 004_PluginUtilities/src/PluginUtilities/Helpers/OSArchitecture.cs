/*
 * Reports whether the processor is ARM. It queries WMI's Win32_Processor class in the default
 * scope and compares the first instance's Architecture with 0xC, the ARM64 value.
 */
using System.Management;

namespace PluginUtilities.Helpers
{
    public static class OSArchitecture
    {
        public static bool IsArmArchitecture()
        {
            return GetProcessorArchitecture() == 0xC;
        }

        private static ushort GetProcessorArchitecture()
        {
            var scope = new ManagementScope();
            var query = new ObjectQuery("SELECT Architecture FROM Win32_Processor");
            using (var searcher = new ManagementObjectSearcher(scope, query))
            using (var col = searcher.Get())
            using (var enumerator = col.GetEnumerator())
            {
                // Only the first processor instance returned is read.
                enumerator.MoveNext();

                using (var processor = enumerator.Current)
                {
                    // WMI supplies Architecture as a uint16, so unboxing to ushort matches its
                    // type.
                    return (ushort) processor["Architecture"];
                }
            }
        }
    }
}
