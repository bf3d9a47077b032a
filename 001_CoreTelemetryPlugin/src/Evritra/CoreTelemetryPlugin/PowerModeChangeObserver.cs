/*
 * Records whether the system has resumed from a power mode change. An EventLogMonitor watches for
 * power events and calls OnPowerModeChanged, which raises a flag. Callers poll the flag with
 * IsPowerModeChangedToResume and clear it with ResetPowerModeChange, so a resume stays reported
 * until it is reset.
 */
using Evritra.PluginUtilities;
using PluginUtilities;
using System.Reflection;

namespace Evritra.CoreTelemetryPlugin
{
    /// <summary>
    /// Observer class to monitor power mode changes during the plugin lifecycle.
    /// This class watches power events through an event log monitor and tracks whether the system has resumed,
    /// so the plugin can check and reset that state.
    /// </summary>
    public class PowerModeChangeObserver
    {
        /// <summary>
        /// Guards the flag, which the monitor callback writes and the check and reset methods read
        /// or clear.
        /// </summary>
        private readonly object _powerModeChangeLock = new object();
        private bool _isPowerModeChangedToResume;
        PluginHostInvokerV1 _pluginHost;
        /// <summary>
        /// Created in Initialize, so Initialize must run before Stop.
        /// </summary>
        EventLogMonitor _eventLogMonitor;
        public PowerModeChangeObserver(PluginHostInvokerV1 pluginHost)
        {
            _pluginHost = pluginHost;      
        }

        public void Initialize()
        {
            _pluginHost?.LogMessage(LogSeverity.Debug, MethodBase.GetCurrentMethod().Name + ":: Register to PowerModeChanged event : ");            
            int logThresholdIntervalMs = 5000;
            // The 5000 ms threshold goes to the monitor together with the callback it will invoke.
            _eventLogMonitor = new EventLogMonitor(_pluginHost, OnPowerModeChanged, logThresholdIntervalMs);
            _eventLogMonitor.Init();
        }

        public void Stop()
        {        
            _eventLogMonitor.Stop();            
        }

        private void OnPowerModeChanged()
        {
            _pluginHost?.LogMessage(LogSeverity.Debug, MethodBase.GetCurrentMethod().Name + ":: enter ");
            lock (_powerModeChangeLock)
            {
                _pluginHost?.LogMessage(LogSeverity.Debug, MethodBase.GetCurrentMethod().Name + ":: PowerMode resumed ");
                // The callback only ever sets the flag to true, so several events before a reset
                // still read as one resume.
                _isPowerModeChangedToResume = true;
            }

            _pluginHost?.LogMessage(LogSeverity.Debug, MethodBase.GetCurrentMethod().Name + ":: exit ");
        }

        public bool IsPowerModeChangedToResume()
        {
            lock (_powerModeChangeLock)
            {
                return _isPowerModeChangedToResume;
            }
        }

        /// <summary>
        /// Clearing the flag lets the next resume event be seen as a new one.
        /// </summary>
        public void ResetPowerModeChange()
        {
            lock (_powerModeChangeLock)
            {
                _isPowerModeChangedToResume = false;
            }
        }
    }
}
