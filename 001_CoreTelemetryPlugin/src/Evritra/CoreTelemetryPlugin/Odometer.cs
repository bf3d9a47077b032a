/*
 * Reads odometer counters from the Evritra_Odometer WMI class and hands them to a telemetry
 * logger, at most about once a day. The static Odometer class reacts to a config policy. When the
 * dataset is enabled and WMI returns instances, it creates the caller's handler if needed and
 * starts it. When the dataset is disabled, it stops an existing handler. Start launches a
 * background loop that waits until a day has passed since the last event recorded for the dataset,
 * then collects each WMI instance, validates its fields into a reading item and logs the batch.
 * Start, Stop and the loop share the odometerStarted flag and the handler's cancellation token
 * source.
 */
using System;
using PluginUtilities;
using System.Management;
using Evritra.PluginUtilities;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json.Linq;
using CoreTelemetryPlugin.Device_Utilization.HwMonitor;
using System.Linq;
using System.Threading;
using Evritra.Udc.TelemetrySdk;
using Evritra.Udc.TelemetrySdk.datasets;
using System.Threading.Tasks;
using CoreTelemetryPlugin.Telemetry;

namespace Evritra.CoreTelemetryPlugin
{
    public static class Odometer
    {
        public static readonly string wmiScope = @"root\Evritra";
        public static readonly string wmiClassQuery = "SELECT * FROM Evritra_Odometer";
        /// <summary>
        /// Parsed with Guid.Parse both for the config check and for looking up the last recorded
        /// event of this dataset.
        /// </summary>
        public static readonly string datasetId = "FB593540-D1E3-41C4-B73E-9839DBA58C33";
        /// <summary>
        /// Returns true only when the query runs and yields at least one instance. Both exception
        /// paths return false, but only non-WMI exceptions are logged.
        /// </summary>
        public static bool IsOdometerWMIAvailable(PluginHostInvokerV1 _pluginHost)
        {
            try
            {
                ConnectionOptions options = new ConnectionOptions();
                ManagementScope scope = new ManagementScope(wmiScope, options);

                ObjectQuery query = new ObjectQuery(wmiClassQuery);
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
                using (ManagementObjectCollection evritraOdometerCollection = searcher.Get())
                {
                    // The class may exist yet have no instances, which counts as unavailable.
                    if (evritraOdometerCollection == null || evritraOdometerCollection.Count == 0)
                    {
                        return false;
                    }
                }
            }
            catch (ManagementException)
            {
                return false;
            }
            catch (Exception e)
            {
                _pluginHost?.LogMessage(LogSeverity.Debug, $"{MethodBase.GetCurrentMethod().Name} + Exception e :{e.Message}");
                return false;
            }
            return true;
        }

        /// <summary>
        /// The handler is passed by ref so the first enabled call can create it and later calls
        /// reuse it. If the dataset is enabled but WMI is unavailable, an existing handler is left
        /// as it is. If the dataset is disabled and there is no handler, nothing happens.
        /// </summary>
        public static void ConfigUpdate(string configPolicy, ref EvritraOdometerHandler odometerHandler, PluginHostInvokerV1 _pluginHost)
        {
            if (ConfigUtility.IsDatasetEnabledInConfig(configPolicy, Guid.Parse(datasetId), _pluginHost))
            {
                if (IsOdometerWMIAvailable(_pluginHost))
                {
                    // Start ignores repeated calls, so calling it on every config update does not
                    // launch a second loop.
                    if (odometerHandler == null) odometerHandler = new EvritraOdometerHandler(_pluginHost);
                    odometerHandler.Start();
                }
                else
                {
                    _pluginHost?.LogMessage(LogSeverity.Info, $"{MethodBase.GetCurrentMethod().Name} + Evritra_Odometer WMI instance cannot be accessed or not available");
                }
            }
            else if(odometerHandler != null)
            {
                odometerHandler.Stop();
                _pluginHost.LogMessage(LogSeverity.Info, $"{MethodBase.GetCurrentMethod().Name}::OdometerDataset not enabled in conf. ");
            }
        }
    }

    public class EvritraOdometerHandler
    {
        /// <summary>
        /// True from Start until Stop, or until the loop ends on a wait failure that was not a
        /// cancellation.
        /// </summary>
        private bool odometerStarted = false;
        public readonly PluginHostInvokerV1 _pluginHost;
        /// <summary>
        /// The same instance is cancelled by Stop and watched by the running loop. Start replaces
        /// it only after it has been cancelled.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;
        private EvritraOdometerTelemetryLogger telemetryLogger;

        public EvritraOdometerHandler(PluginHostInvokerV1 pluginHost)
        {
            _pluginHost = pluginHost;
            telemetryLogger = new EvritraOdometerTelemetryLogger(_pluginHost);
            cancellationTokenSource = new CancellationTokenSource();
        }

        /// <summary>
        /// Returns at once, because the collection loop runs on a pool task.
        /// </summary>
        public void Start()
        {
            if (!odometerStarted)
            {
                odometerStarted = true;
                _pluginHost?.LogMessage(LogSeverity.Info, MethodBase.GetCurrentMethod().Name);
                // After Stop cancelled the token source, a later Start needs a new one.
                if (cancellationTokenSource.IsCancellationRequested) cancellationTokenSource = new CancellationTokenSource();
                // The loop captures this instance through the parameter, so a later replacement of
                // the field does not affect an already running loop.
                CollectAndSendTelemetryData(cancellationTokenSource);
            }
            else
            {
                _pluginHost?.LogMessage(LogSeverity.Info, $"{MethodBase.GetCurrentMethod().Name}:: Odometer collection already started");
            }
        }

        /// <summary>
        /// Only signals cancellation and does not wait for the loop to end. The loop notices the
        /// signal in Task.Delay, in the wait after a failed collection, or at its while check.
        /// </summary>
        public void Stop()
        {
            if (odometerStarted)
            {
                _pluginHost?.LogMessage(LogSeverity.Info, MethodBase.GetCurrentMethod().Name);
                cancellationTokenSource.Cancel(false);
                odometerStarted = false;
            }
        }

        /// <summary>
        /// Fire-and-forget: the outer try catches only failures in starting the task. Errors inside
        /// the loop are handled by its own try blocks.
        /// </summary>
        private void CollectAndSendTelemetryData(CancellationTokenSource cancellationTokenSource)
        {
            try
            {
                Task.Run(async () =>
                {
                    while (!cancellationTokenSource.Token.IsCancellationRequested)
                    {
                        try
                        {
                            // For example, if the last event is 18 hours old, delta is 18h and the
                            // loop waits the remaining 6h. With no earlier event, or one a day or
                            // more old, it collects at once. An event time later than DateTime.Now
                            // makes delta negative and the wait longer than a day.
                            TimeSpan interval = TimeSpan.FromDays(1);
                            ItemEvent lastOdometerEvent = EventDataLogging.NewEventDataLogging().GetLastItemEvent(Guid.Parse(Odometer.datasetId), SourceType.Evritra);
                            if (lastOdometerEvent != null)
                            {
                                TimeSpan delta = DateTime.Now - lastOdometerEvent.ItemTime;
                                if (delta < interval)
                                {
                                    interval -= delta;
                                    // A cancelled token makes Delay throw, which lands in the
                                    // catch below.
                                    await Task.Delay(interval, cancellationTokenSource.Token);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // The flag is reset only when the token was not cancelled. After a
                            // cancellation, Stop has already cleared it, and a following Start may
                            // have set it again for a new loop.
                            _pluginHost?.LogMessage(LogSeverity.Warning, $"{MethodBase.GetCurrentMethod().Name} + received UDC stop? - collection wait error :{e.Message}");
                            // Any failure while waiting ends the loop; a later Start begins a new one.
                            if (!cancellationTokenSource.Token.IsCancellationRequested) odometerStarted = false;
                            break;
                        }

                        // After a successful log the loop goes straight back to the top, so the
                        // next wait comes from the last-event lookup rather than from the fixed
                        // wait below.
                        bool logged = false;
                        try
                        {
                            // CollectOdometerData catches its own failures and then returns an
                            // empty or partial list.
                            List<OdometerReadingItem> odometerTelemetryData = CollectOdometerData();
                            if (odometerTelemetryData.Count > 0)
                            {
                                OdometerReadingEvent OdometerData = new OdometerReadingEvent()
                                {
                                    OdometerTelemetryItems = odometerTelemetryData
                                };
                                if (telemetryLogger != null)
                                {
                                    telemetryLogger.LogTelemetry(OdometerData);
                                    logged = true;
                                }
                            }
                            else
                            {
                                _pluginHost?.LogMessage(LogSeverity.Warning, $"{MethodBase.GetCurrentMethod().Name} + Odometer data is empty, nothing to sent");
                            }
                        }
                        catch (Exception e)
                        {
                            _pluginHost?.LogMessage(LogSeverity.Debug, $"{MethodBase.GetCurrentMethod().Name} + OdometerData pull&log exception e :{e.Message}");
                        }
                        // Nothing logged: wait the interval before collecting again, as after a reading.
                        if (!logged && cancellationTokenSource.Token.WaitHandle.WaitOne(TimeSpan.FromDays(1))) break;
                    }
                }, cancellationTokenSource.Token);
            }
            catch (Exception e)
            {
                _pluginHost?.LogMessage(LogSeverity.Error, $"{MethodBase.GetCurrentMethod().Name} + Task.Run exception e :{e.Message}");
            }
        }

        /// <summary>
        /// Queries WMI afresh and returns one item per instance that validates. The list is empty
        /// when the class cannot be reached or has no instances. Each property is cast to string,
        /// so a non-string value throws. The generic catch then returns only the items gathered
        /// before that instance.
        /// </summary>
        public List<OdometerReadingItem> CollectOdometerData()
        {
            _pluginHost?.LogMessage(LogSeverity.Info, $"{MethodBase.GetCurrentMethod().Name} + Start collecting");
            List<OdometerReadingItem> driverTelemetryData = new List<OdometerReadingItem>();

            try
            {
                ConnectionOptions options = new ConnectionOptions();
                ManagementScope scope = new ManagementScope(Odometer.wmiScope, options);

                ObjectQuery query = new ObjectQuery(Odometer.wmiClassQuery);

                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
                using (var evritraOdometerCollection = searcher.Get())
                {

                    if (evritraOdometerCollection == null || evritraOdometerCollection.Count == 0)
                    {
                        _pluginHost?.LogMessage(LogSeverity.Info, $"{MethodBase.GetCurrentMethod().Name} + Evritra_Odometer WMI instance cannot be accessed or not available");
                        // Returns the still-empty list, so the caller logs that there is nothing
                        // to send.
                        return driverTelemetryData;
                    }

                    foreach (ManagementObject o in evritraOdometerCollection)
                    {
                        string systemID = (string)o["SystemID"];
                        string batteryCycles = (string)o["Battery_cycles"];
                        string cpuUptime = (string)o["CPU_Uptime"];
                        string shockEvents = (string)o["Shock_events"];
                        string ssdReadWriteCount = (string)o["SSD_Read_Write_count"];
                        string thermalEvents = (string)o["Thermal_events"];

                        // The result is null only when building the item throws, for example while
                        // hashing the system id.
                        OdometerReadingItem item = ValidateOdometerItem(batteryCycles, cpuUptime, shockEvents, ssdReadWriteCount, thermalEvents, systemID);
                        if(item != null) driverTelemetryData.Add(item);
                        else _pluginHost?.LogMessage(LogSeverity.Warning, $"{MethodBase.GetCurrentMethod().Name} + Odometer data could not be read");
                        // Each instance is disposed right after its properties are read.
                        o.Dispose();
                    }
                }
            }
            catch(ManagementException)
            {
                _pluginHost?.LogMessage(LogSeverity.Info, $"{MethodBase.GetCurrentMethod().Name} + Evritra_Odometer WMI instance cannot be accessed or not available");
                return driverTelemetryData;
            }
            catch (Exception e)
            {
                _pluginHost?.LogMessage(LogSeverity.Debug, $"{MethodBase.GetCurrentMethod().Name} + Exception e :{e.Message}");
                return driverTelemetryData;
            }
            return driverTelemetryData;
        }

        /// <summary>
        /// Turns the raw WMI strings into a reading item. Battery and SSD parsing are in separate
        /// try blocks, so a failure in one keeps whatever entries the other has already parsed. The
        /// scalar counters are blanked rather than rejected when they are not all digits. Returns
        /// null only if constructing the item fails.
        /// </summary>
        private OdometerReadingItem ValidateOdometerItem(string batteryCycles, string cpuUptime, string shockEv,
            string ssdReadWriteCount, string thermalEv, string systemId)
        {
            JArray batCyclesJArray = new JArray();
            try
            {
                if (!string.IsNullOrEmpty(batteryCycles) && !batteryCycles.Contains("No battery data found"))
                {
                    // Entries are separated by ';' and each is split on ':'. For example, "BAT0:
                    // 120;BAT1:abc" yields [{"BAT0":"120"}], and the second entry logs a failure.
                    // Parts after a second ':' are ignored, and a trailing ';' produces an empty
                    // entry that also logs a failure.
                    string[] batCyclesList = batteryCycles.Split(';');
                    foreach (var batCycle in batCyclesList)
                    {
                        JObject batItem = new JObject();
                        string[] items = batCycle.Split(':');
                        // The value must be non-empty and all digits after trimming. char.IsDigit
                        // also accepts non-ASCII decimal digits.
                        if (items.Length > 1 && !string.IsNullOrEmpty(items[1].Trim()) && items[1].Trim().All(char.IsDigit))
                        {
                            // The key is added untrimmed, while the value is trimmed.
                            batItem.Add(items[0], items[1].Trim());
                            batCyclesJArray.Add(batItem);
                        }
                        else
                        {
                            _pluginHost?.LogMessage(LogSeverity.Warning, $"{MethodBase.GetCurrentMethod().Name} + batteryCycles reading failed");
                        }
                    }
                }
                else
                {
                    _pluginHost?.LogMessage(LogSeverity.Warning, $"{MethodBase.GetCurrentMethod().Name} + batteryCycles not found");
                }
            }
            catch (Exception e)
            {
                _pluginHost?.LogMessage(LogSeverity.Debug, $"{MethodBase.GetCurrentMethod().Name} + batteryCycles exception e :{e.Message}");
            }
            JArray ssdJArray = new JArray();
            try
            {
                // Uses the same ';' and ':' format as the battery field, but any non-empty value
                // is kept. For example, " Reads : 1000;Writes:" yields [{"Reads":"1000"}] and logs
                // one failure.
                if (!string.IsNullOrEmpty(ssdReadWriteCount) && !ssdReadWriteCount.Contains("No SSD data found"))
                {
                    string[] ssdParameters = ssdReadWriteCount.Split(';');
                    foreach (var ssdParameter in ssdParameters)
                    {
                        JObject ssdItem = new JObject();
                        string[] items = ssdParameter.Split(':');
                        if (items.Length > 1 && !string.IsNullOrEmpty(items[1].Trim()))
                        {
                            // Unlike the battery field, both the key and the value are trimmed
                            // here.
                            ssdItem.Add(items[0].Trim(), items[1].Trim());
                            ssdJArray.Add(ssdItem);
                        }
                        else
                        {
                            _pluginHost?.LogMessage(LogSeverity.Warning, $"{MethodBase.GetCurrentMethod().Name} + SSD data reading failed");
                        }
                    }
                }
                else
                {
                    _pluginHost?.LogMessage(LogSeverity.Warning, $"{MethodBase.GetCurrentMethod().Name} + SSD data not found");
                }
            }
            catch (Exception e)
            {
                _pluginHost?.LogMessage(LogSeverity.Debug, $"{MethodBase.GetCurrentMethod().Name} + SSD data exception e :{e.Message}");
            }

            try
            {
                // Each scalar counter keeps its raw text only if it is non-empty and all digits.
                // "-5", "1.5" and null all become "". The system id is stored only as its hash.
                return new OdometerReadingItem()
                {
                    CpuUptime = (!string.IsNullOrEmpty(cpuUptime) && cpuUptime.All(char.IsDigit)) ? cpuUptime : "",
                    ShockEvents = (!string.IsNullOrEmpty(shockEv) && shockEv.All(char.IsDigit)) ? shockEv : "",
                    ThermalEvents = (!string.IsNullOrEmpty(thermalEv) && thermalEv.All(char.IsDigit)) ? thermalEv : "",
                    BatteryCycles = batCyclesJArray,
                    SsdReadWriteCount = ssdJArray,
                    CollectedTime = DateTime.UtcNow,
                    SystemIdHash = HashUtility.GetHashSHA256(systemId)
                };
            }
            catch (Exception e)
            {
                _pluginHost?.LogMessage(LogSeverity.Debug, $"{MethodBase.GetCurrentMethod().Name} + Exception e :{e.Message}");
                // A null result makes the caller skip this instance and log a warning.
                return null;
            }
        }
    }
}
