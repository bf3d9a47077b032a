/*
 * Reads hardware sensors through LibreHardwareMonitor for sampled utilization metrics. The
 * constructor opens the Computer, picks the sensors the requirements ask for and takes an initial
 * reading. ObserveAndCollectMetrics clears the sensors' recorded values, then updates the hardware
 * at each sample rate until the window ends, handing the sensors to MetricValueOperator for their
 * statistics. A cancellation returns null, and a power resume observed between samples clears the
 * recorded values and restarts the window.
 */
using Evritra.CoreTelemetryPlugin;
using Evritra.PluginUtilities;
using LibreHardwareMonitor.Hardware;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace CoreTelemetryPlugin.Device_Utilization.HwMonitor
{
    /// <summary>
    /// Observes the required sensors: each call collects one sample window, updating the sensors
    /// every SampleRate (and at the window's end), and returns their statistics. A power resume
    /// during the window starts the window again.
    /// </summary>
    internal class HwMonitorAgent : IDisposable
    {
        private readonly PluginHostInvokerV1 _pluginHost;
        private readonly PowerModeChangeObserver _powerModeChangeObserver;
        private readonly Computer _computer;
        private readonly List<ISensor> _sensors;

        public HwMonitorAgent(PluginHostInvokerV1 pluginHost, RequirementsProvider requirementsProvider, PowerModeChangeObserver powerModeChangeObserver)
        {
            _pluginHost = pluginHost;
            _powerModeChangeObserver = powerModeChangeObserver;
            _computer = new Computer
            {
                IsCpuEnabled = true,
                IsMemoryEnabled = true,
                IsGpuEnabled = true,
                IsStorageEnabled = true,
                IsBatteryEnabled = true
            };
            // The Computer must be opened before its hardware and sensors can be listed or
            // updated.
            _computer.Open();
            _sensors = MetricValueOperator.GetSensors(_computer, requirementsProvider.GetRequirements()).ToList();
            // Load sensors compare two readings: take the first one now.
            UpdateHardware();
            _pluginHost?.LogMessage(LogSeverity.Debug, $"HwMonitorAgent:: observing {_sensors.Count} sensors: {string.Join(", ", _sensors.Select(s => s.Hardware.Name + "/" + s.Name))}");
        }

        /// <summary>
        /// Returns null when cancelled before the window ends.
        /// </summary>
        public IEnumerable<HwMonitorMetric> ObserveAndCollectMetrics(ref CancellationTokenSource cts)
        {
            // Only the token is read; the source passed by reference is not replaced here.
            CancellationToken token = cts.Token;
            TimeSpan window = RequirementsProvider.SampleWindow;
            TimeSpan rate = RequirementsProvider.SampleRate;
            DateTime windowEnd = StartWindow(window);

            while (true)
            {
                TimeSpan remaining = windowEnd - DateTime.UtcNow;
                // The last wait is shortened to land on the window's end: window 60 s and rate 25
                // s gives waits of 25, 25 and 10 s.
                TimeSpan wait = remaining < rate ? remaining : rate;
                // WaitOne returns true only when cancellation is signalled during the wait; a zero
                // or negative wait skips waiting and goes straight to the update.
                if (wait > TimeSpan.Zero && token.WaitHandle.WaitOne(wait))
                {
                    return null;
                }
                if (token.IsCancellationRequested)
                {
                    return null;
                }

                // A resume is checked before updating, so readings spanning a sleep are discarded
                // rather than mixed into the window.
                if (_powerModeChangeObserver != null && _powerModeChangeObserver.IsPowerModeChangedToResume())
                {
                    _powerModeChangeObserver.ResetPowerModeChange();
                    _pluginHost?.LogMessage(LogSeverity.Info, $"{MethodBase.GetCurrentMethod().Name}:: power resume observed - restarting the sample window");
                    windowEnd = StartWindow(window);
                    continue;
                }

                UpdateHardware();
                if (DateTime.UtcNow >= windowEnd)
                {
                    return MetricValueOperator.GetSpecificComputerMetrics(_sensors);
                }
            }
        }

        /// <summary>
        /// Drops the values recorded so far and takes the window's first reading; returns the
        /// window's end.
        /// </summary>
        private DateTime StartWindow(TimeSpan window)
        {
            foreach (var sensor in _sensors)
            {
                sensor.ClearValues();
                sensor.ResetMin();
                sensor.ResetMax();
            }
            // Recording a first value right after clearing gives load sensors their starting
            // reading for the new window.
            UpdateHardware();
            return DateTime.UtcNow + window;
        }

        private void UpdateHardware()
        {
            foreach (var hardware in _computer.Hardware)
            {
                foreach (var subHardware in hardware.SubHardware)
                {
                    // Sub-hardware is updated before its parent, on every call.
                    subHardware.Update();
                }
                hardware.Update();
            }
        }

        public void Dispose()
        {
            _computer.Close();
        }
    }
}
