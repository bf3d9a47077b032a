/*
 * Init opens the System log and subscribes OnEntryWritten, which the EventLog then calls for every
 * new entry. OnEntryWritten drops entries that IsPowerResume rejects, then applies the interval
 * throttle under _sync using _lastCallback, and calls back outside the lock. Stop disables and
 * disposes the log and sets _eventLog to null. OnEntryWritten checks that null under the same
 * lock, so an entry still in flight after Stop is dropped. Failures in any of the three are logged
 * through the host rather than thrown.
 */
using Evritra.PluginUtilities;
using System;
using System.Diagnostics;
using System.Reflection;

namespace PluginUtilities
{
    /// <summary>
    /// Watches the System event log for the entries Windows writes when it resumes from sleep
    /// (Power-Troubleshooter event 1, Kernel-Power event 107) and calls back. One resume writes
    /// both entries, so the callback runs at most once per interval (milliseconds).
    /// </summary>
    public class EventLogMonitor
    {
        private const string SystemLogName = "System";
        private const string PowerTroubleshooterSource = "Microsoft-Windows-Power-Troubleshooter";
        private const long PowerTroubleshooterResumeEventId = 1;
        private const string KernelPowerSource = "Microsoft-Windows-Kernel-Power";
        private const long KernelPowerResumeEventId = 107;

        private readonly PluginHostInvokerV1 _pluginHost;
        private readonly Action _onPowerResume;
        private readonly int _intervalMs;
        private readonly object _sync = new object();
        private EventLog _eventLog;
        /// <summary>
        /// MinValue makes the first resume's elapsed time huge, so it always passes the interval
        /// check.
        /// </summary>
        private DateTime _lastCallback = DateTime.MinValue;

        public EventLogMonitor(PluginHostInvokerV1 pluginHost, Action onPowerResume, int intervalMs)
        {
            _pluginHost = pluginHost;
            _onPowerResume = onPowerResume;
            // The throttle drops an entry only while the elapsed time is below this value. With 0,
            // an entry is never dropped. With 5000, a Kernel-Power entry 200 ms after a
            // Power-Troubleshooter entry is dropped.
            _intervalMs = intervalMs;
        }

        public void Init()
        {
            try
            {
                lock (_sync)
                {
                    _eventLog = new EventLog(SystemLogName);
                    _eventLog.EntryWritten += OnEntryWritten;
                    // EntryWritten fires only while EnableRaisingEvents is true.
                    _eventLog.EnableRaisingEvents = true;
                }
                _pluginHost?.LogMessage(LogSeverity.Info, MethodBase.GetCurrentMethod().Name + "::watching the System event log for power resume");
            }
            catch (Exception ex)
            {
                _pluginHost?.LogMessage(LogSeverity.Error, MethodBase.GetCurrentMethod().Name + "::cannot watch the System event log: " + ex.Message);
            }
        }

        public void Stop()
        {
            try
            {
                lock (_sync)
                {
                    if (_eventLog == null)
                    {
                        return;
                    }
                    // Raising is turned off before unsubscribing so no further entries are
                    // dispatched while the log is torn down.
                    _eventLog.EnableRaisingEvents = false;
                    _eventLog.EntryWritten -= OnEntryWritten;
                    _eventLog.Dispose();
                    _eventLog = null;
                }
                _pluginHost?.LogMessage(LogSeverity.Info, MethodBase.GetCurrentMethod().Name + "::stopped watching the System event log");
            }
            catch (Exception ex)
            {
                _pluginHost?.LogMessage(LogSeverity.Error, MethodBase.GetCurrentMethod().Name + "::exception thrown: " + ex.Message);
            }
        }

        private void OnEntryWritten(object sender, EntryWrittenEventArgs e)
        {
            try
            {
                var entry = e.Entry;
                // Filtering happens before the lock, so the many unrelated System entries never
                // contend for _sync.
                if (!IsPowerResume(entry))
                {
                    return;
                }
                lock (_sync)
                {
                    var now = DateTime.UtcNow;
                    // A null _eventLog means Stop has run, so this late entry is ignored.
                    if (_eventLog == null || (now - _lastCallback).TotalMilliseconds < _intervalMs)
                    {
                        return;
                    }
                    // The time is recorded inside the lock, so of two resume entries arriving
                    // together only one passes.
                    _lastCallback = now;
                }
                _pluginHost?.LogMessage(LogSeverity.Info, MethodBase.GetCurrentMethod().Name + "::power resume entry from " + entry.Source + " (" + entry.InstanceId + ")");
                // The callback runs outside the lock, so a slow callback does not hold up Stop or
                // later entries.
                _onPowerResume?.Invoke();
            }
            catch (Exception ex)
            {
                _pluginHost?.LogMessage(LogSeverity.Error, MethodBase.GetCurrentMethod().Name + "::exception thrown: " + ex.Message);
            }
        }

        private static bool IsPowerResume(EventLogEntry entry)
        {
            // The low 16 bits of the instance id are the event id that Event Viewer shows.
            var eventId = entry.InstanceId & 0xFFFF;
            // Both source and masked id must match one of the two pairs. The source comparison
            // ignores case, and an id from the other source does not count.
            return (string.Equals(entry.Source, PowerTroubleshooterSource, StringComparison.OrdinalIgnoreCase) && eventId == PowerTroubleshooterResumeEventId)
                || (string.Equals(entry.Source, KernelPowerSource, StringComparison.OrdinalIgnoreCase) && eventId == KernelPowerResumeEventId);
        }
    }
}
