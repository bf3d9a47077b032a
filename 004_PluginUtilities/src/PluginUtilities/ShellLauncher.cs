using System;
using System.ComponentModel;
using System.Diagnostics;

namespace PluginUtilities
{
    public static class ShellLauncher
    {
        private static readonly bool IsMono = Type.GetType("Mono.Runtime") != null;

        /// <summary>
        /// Process.Start(startInfo), as on Windows. Mono 6.8's shell execute returns before its
        /// xdg-open fallback for a URL or protocol (mono/mono#19836, mended in Mono 6.12); under Mono
        /// the target goes to xdg-open, and one it can't open fails as Windows fails a target with
        /// no handler.
        /// </summary>
        public static void Start(ProcessStartInfo startInfo)
        {
            if (!IsMono)
            {
                Process.Start(startInfo);
                return;
            }
            using (Process opener = Process.Start(new ProcessStartInfo("xdg-open", "\"" + startInfo.FileName + "\"") { UseShellExecute = false }))
            {
                opener.WaitForExit();
                if (opener.ExitCode != 0)
                {
                    throw new Win32Exception(2);
                }
            }
        }
    }
}
