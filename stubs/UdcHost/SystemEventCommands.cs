// Stand-in for Windows raising system events: console verbs that write to the System event log
// what the OS writes there (under Mono the file-backed log of MONO_EVENTLOG_TYPE=local:<dir>).
using System;
using System.Diagnostics;

namespace UdcHost
{
    public static class SystemEventCommands
    {
        /// <summary>
        /// "power-resume": the two entries Windows writes when it resumes from sleep, Kernel-Power
        /// event 107 and Power-Troubleshooter event 1.
        /// </summary>
        [ConsoleCommand("power-resume")]
        public static void PowerResume(Host host, string rest)
        {
            var wakeTime = DateTime.UtcNow;
            WriteSystemEntry("Microsoft-Windows-Kernel-Power", 107, "The system has resumed from sleep.");
            WriteSystemEntry("Microsoft-Windows-Power-Troubleshooter", 1,
                "The system has returned from a low power state.\r\n\r\nWake Time: " + wakeTime.ToString("o") + "\r\n\r\nWake Source: Power Button");
            host.Print("[host] power-resume: wrote Kernel-Power 107 and Power-Troubleshooter 1 to the System event log");
        }

        private static void WriteSystemEntry(string source, int eventId, string message)
        {
            if (!EventLog.SourceExists(source))
            {
                EventLog.CreateEventSource(source, "System");
            }
            EventLog.WriteEntry(source, message, EventLogEntryType.Information, eventId);
        }
    }
}
