using Evritra.PluginUtilities;
using System;
using System.Runtime.InteropServices;

namespace Evritra.MessagingPlugin.Utils
{
    /// <summary>
    /// Switches the whole process to per-monitor DPI awareness (version 2) through user32's
    /// SetProcessDpiAwarenessContext. It logs whether the call took effect and, when it did not,
    /// the Win32 error code.
    /// </summary>
    internal static class DpiUtility
    {
        /// <summary>
        /// DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2.
        /// </summary>
        private static readonly IntPtr PerMonitorAwareV2 = new IntPtr(-4);

        /// <summary>
        /// SetLastError = true is what lets GetLastWin32Error report the failure reason after the
        /// call; the DLL is loaded only from System32.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern bool SetProcessDpiAwarenessContext(IntPtr dpiContext);

        /// <summary>
        /// Makes the popup window scale per monitor; a failure is only logged.
        /// </summary>
        public static void SetPerMonitorV2Awareness(PluginHostInvokerV1 pluginHost)
        {
            // The catch also covers Windows versions that lack this function, where the call
            // throws EntryPointNotFoundException instead of returning false.
            try
            {
                bool isSet = SetProcessDpiAwarenessContext(PerMonitorAwareV2);
                pluginHost?.LogMessage(LogSeverity.Debug, "SetPerMonitorV2Awareness: " + (isSet ? "set" : "not set, error " + Marshal.GetLastWin32Error()));
            }
            catch (Exception ex)
            {
                pluginHost?.LogMessage(LogSeverity.Warning, "SetPerMonitorV2Awareness failed: " + ex.Message);
            }
        }
    }
}
