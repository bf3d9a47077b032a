/*
 * Collects the device's coordinates through a GeoCoordinateWatcher and logs them as an encrypted
 * location event. Init and ReceiveConfigUpdate rebuild the watcher and timer from the dataset's
 * settings under _lock, and StopTriggers tears them down. The startup, timer and movement triggers
 * all funnel into Report, which snapshots the position and key settings under the lock, rounds the
 * coordinates, has the host encrypt them, and logs the result. Reports return early when the
 * watcher is stopped, no key is set, the position is unknown or encryption fails.
 */
using CoreTelemetryPlugin.Telemetry;
using Evritra.PluginUtilities;
using Evritra.Udc.ClientBroker.Dotnet;
using Evritra.Udc.TelemetrySdk.datasets;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PluginUtilities;
using System;
using System.Collections.Generic;
using System.Device.Location;
using System.Reflection;
using System.Threading;
using System.Xml;

namespace CoreTelemetryPlugin.DeviceLocation
{
    /// <summary>
    /// Reports the device's position as a LocationReportEvent on the dataset's triggers: at
    /// startup, on a timer, and on moving past the radius since the last report. The position is
    /// rounded to the dataset's precision and encrypted by the host with the data-protection key;
    /// without a key nothing is reported.
    /// </summary>
    public class DeviceLocationTelemetryCollector
    {
        /// <summary>
        /// How long TryStart may block waiting for the location service to start.
        /// </summary>
        private static readonly TimeSpan PositionTimeout = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Guards _settings, _watcher and _timer between config updates, Stop and the trigger
        /// callbacks.
        /// </summary>
        private readonly object _lock = new object();
        private readonly DeviceLocationDatasetSettings _settings = new DeviceLocationDatasetSettings();
        private readonly EventDataLoggingProvider _loggingProvider = new EventDataLoggingProvider();
        private GeoCoordinateWatcher _watcher;
        private Timer _timer;
        /// <summary>
        /// The last reported position; movement is measured from it, not from the previous watcher
        /// event.
        /// </summary>
        private GeoCoordinate _lastReported;

        public void Init(JObject dataset)
        {
            lock (_lock)
            {
                _settings.UpdateTriggers(dataset);
                StartTriggers();
            }
            // Report runs after the lock is released and takes its own snapshot; right after
            // starting, the watcher may not yet have a fix, in which case nothing is logged.
            if (_settings.IsAnyTriggerEnabled() && _settings.EventTriggerStartup)
            {
                Report("startup");
            }
        }

        public void ReceiveConfigUpdate(JObject dataset)
        {
            lock (_lock)
            {
                // The old watcher and timer are released before the new settings are read, so only
                // one set of triggers runs at a time.
                StopTriggers();
                _settings.UpdateTriggers(dataset);
                StartTriggers();
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                StopTriggers();
            }
            Log(LogSeverity.Debug, "device location collection stopped");
        }

        private void StartTriggers()
        {
            if (!_settings.IsAnyTriggerEnabled())
            {
                Log(LogSeverity.Info, "no trigger enabled or no data protection key - location not collected");
                return;
            }
            _watcher = new GeoCoordinateWatcher(GeoPositionAccuracy.High);
            // A negative radius still enables the movement trigger, with its threshold clamped to
            // 0.
            if (_settings.EventTriggerMoveRadius != 0)
            {
                // The watcher raises PositionChanged only after moving at least this many metres.
                _watcher.MovementThreshold = Math.Max(0, _settings.EventTriggerMoveRadius);
                _watcher.PositionChanged += OnPositionChanged;
            }
            // The returned flag is ignored; if the service does not start, Position stays unknown
            // and reports are skipped.
            _watcher.TryStart(false, PositionTimeout);
            if (_settings.EventTriggerTimerInterval != "")
            {
                TimeSpan interval = XmlConvert.ToTimeSpan(_settings.EventTriggerTimerInterval);
                // The first timer report comes one interval after start, then every interval.
                _timer = new Timer(_ => Report("timer"), null, interval, interval);
            }
        }

        private void StopTriggers()
        {
            _timer?.Dispose();
            _timer = null;
            if (_watcher != null)
            {
                // Unsubscribing before Stop ensures no event reaches this instance afterwards;
                // nulling _watcher makes any pending Report return early.
                _watcher.PositionChanged -= OnPositionChanged;
                _watcher.Stop();
                _watcher = null;
            }
        }

        private void OnPositionChanged(object sender, GeoPositionChangedEventArgs<GeoCoordinate> e)
        {
            GeoCoordinate last = _lastReported;
            // Nothing is reported on movement until some report has set _lastReported; example:
            // radius 500 and a new fix 620 m from the last report triggers a move report.
            if (last != null && e.Position.Location.GetDistanceTo(last) >= _settings.EventTriggerMoveRadius)
            {
                Report("move");
            }
        }

        private void Report(string trigger)
        {
            try
            {
                GeoCoordinate location;
                string pubKey, pubKeyId;
                int precision;
                // Settings and position are copied under the lock so the encryption call below
                // runs without holding it.
                lock (_lock)
                {
                    if (_watcher == null || !_settings.HasDPKey)
                    {
                        return;
                    }
                    location = _watcher.Position.Location;
                    pubKey = _settings.DataProtectionPubKey;
                    pubKeyId = _settings.DataProtectionPubKeyId;
                    // Example: precision 2 rounds a latitude of 47.64372 to 47.64; a negative
                    // precision is treated as 0.
                    precision = Math.Max(0, _settings.Precision);
                }
                if (location.IsUnknown)
                {
                    Log(LogSeverity.Info, $"{trigger}: position unknown - no location report");
                    return;
                }
                // Set before encryption, so movement is measured from this fix even if the report
                // is not logged.
                _lastReported = location;

                string position = JsonConvert.SerializeObject(new
                {
                    Latitude = Math.Round(location.Latitude, precision),
                    Longitude = Math.Round(location.Longitude, precision)
                });
                var request = new GetEncryptedDataCommandData { textToEncrypt = position, pubKey = pubKey };
                var result = JsonConvert.DeserializeObject<Result>(Evritra.CoreTelemetryPlugin.CoreTelemetryPlugin.Send("GetEncryptedData", JsonConvert.SerializeObject(request)));
                // The host replies with a Result whose response data is JSON carrying
                // encryptedData; any failure leaves encrypted null.
                string encrypted = result != null && result.isSuccess ? JObject.Parse(result.cppCliMessage.response.data)["encryptedData"]?.ToString() : null;
                if (string.IsNullOrEmpty(encrypted))
                {
                    Log(LogSeverity.Error, $"{trigger}: the host did not encrypt the location - no location report");
                    return;
                }

                DateTime now = DateTime.Now;
                var itemEvent = new ItemEvent
                {
                    DatasetId = DeviceLocationDatasetSettings.datasetId,
                    DatasetName = DeviceLocationDatasetSettings.datasetName,
                    SourceComponent = "UDC/DeviceLocation",
                    SchemaVer = "2.0",
                    ItemTime = new DateTime(now.Ticks - (now.Ticks % TimeSpan.TicksPerSecond), now.Kind),
                    ItemName = DeviceLocationDatasetSettings.ItemName,
                    ItemId = DeviceLocationDatasetSettings.ItemId,
                    Source = DeviceLocationDatasetSettings.ItemId,
                    ItemData = new Dictionary<string, object>
                    {
                        ["Trigger"] = trigger,
                        ["Precision"] = precision,
                        ["DataProtectionPubKeyId"] = pubKeyId,
                        ["EncryptedLocation"] = encrypted
                    }
                };
                _loggingProvider.LogEvent(itemEvent);
                Log(LogSeverity.Info, $"{trigger}: {DeviceLocationDatasetSettings.ItemName} logged");
            }
            catch (Exception ex)
            {
                Log(LogSeverity.Error, $"{MethodBase.GetCurrentMethod().Name}::{trigger}: exception thrown : {ex.Message}");
            }
        }

        private static void Log(LogSeverity severity, string message)
        {
            Evritra.CoreTelemetryPlugin.CoreTelemetryPlugin.LogMessage((int)severity, "DeviceLocationTelemetryCollector::" + message);
        }
    }
}
