/*
 * Runs a telemetry plugin whose work depends on the account it runs under. In a user session it
 * drives an application-list agent from config, registration, network and app-list request
 * notifications. Under LocalSystem it runs odometer and device-location collectors and a
 * background hardware-monitor loop that samples utilization metrics and logs them. The host builds
 * the instance, calls Init once, calls OnNotification for each message, and calls Stop at
 * shutdown. The hardware-monitor task is started, replaced and stopped under one lock, with a
 * pending-policy slot so that only the latest requested config runs once the old task has drained.
 * A canonical signature of the dataset config lets unchanged updates skip the restart.
 */
using CoreTelemetryPlugin;
using CoreTelemetryPlugin.DeviceLocation;
using CoreTelemetryPlugin.Device_Utilization.HwMonitor;
using CoreTelemetryPlugin.Device_Utilization.HwMonitor.Device_Utilization;
using CoreTelemetryPlugin.Telemetry;
using Evritra.PluginUtilities;
using Evritra.Udc.ClientBroker.Dotnet;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PluginUtilities;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace Evritra.CoreTelemetryPlugin
{
    /// <summary>
    /// Created by the host with an opaque host object; one instance holds all per-plugin state,
    /// while the nested singleton and a few static members expose the host to code that has no
    /// reference to this instance.
    /// </summary>
    public class CoreTelemetryPlugin
    {
        #region singleton

        // wrapper implementation of PluginHostInvoker. The instance of this class will be created dynamically in this Class
        private class PluginHostSingleton
        {
            /// <summary>
            /// Host invoker captured by the first successful SetInstance call; every static helper
            /// below forwards through it.
            /// </summary>
            public PluginHostInvokerV1 pluginHostV1;

            /// <summary>
            /// Stays null until SetInstance receives a non-null invoker; the static LogMessage and
            /// Send check it, so calls made before then do nothing.
            /// </summary>
            private static PluginHostSingleton instance = null;
            private static readonly object padlock = new object();

            private PluginHostSingleton(PluginHostInvokerV1 v1)
            {
                pluginHostV1 = v1;
            }

            /// <summary>
            /// Checked under padlock so only the first non-null invoker is stored; later calls,
            /// even with a different invoker, return the existing instance, and a null argument
            /// before any instance exists returns null.
            /// </summary>
            public static PluginHostSingleton SetInstance(PluginHostInvokerV1 v1)
            {
                lock (padlock)
                {
                    if (instance == null)
                    {
                        if (v1 != null)
                        {
                            instance = new PluginHostSingleton(v1);
                        }
                    }

                    return instance;
                }
            }

            /// <summary>
            /// Drops the message silently when no instance has been set; it reads instance without
            /// taking padlock.
            /// </summary>
            public static void LogMessage(int logSeverity, string msg)
            {
                if (instance != null)
                {
                    instance.pluginHostV1.LogMessage(logSeverity, msg);
                }
            }

            /// <summary>
            /// Returns an empty string instead of throwing when no host has been registered, so
            /// callers must treat empty as no reply.
            /// </summary>
            public static string Send(string command, string data)
            {
                if (instance != null)
                {
                    return instance.pluginHostV1.Send(command, data);
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Static entry points let other classes log or send through the host without a
        /// CoreTelemetryPlugin reference; they work only after the constructor has called
        /// SetInstance.
        /// </summary>
        public static void LogMessage(int logSeverity, string msg)
        {
            PluginHostSingleton.LogMessage(logSeverity, msg);
        }

        public static string Send(string command, string data)
        {
            return PluginHostSingleton.Send(command, data);
        }

        #endregion singleton
        /// <summary>
        /// Command names compared with ordinal == against the command argument of OnNotification;
        /// the config one is handled in both contexts, the registration, network and app-list ones
        /// only in user context, and the save-to-file one only under LocalSystem.
        /// </summary>
        readonly string receiveConfigUpdate = "Receive-DeviceConfig";
        readonly string registerUDCStatusUpdate = "registerUDCStatusUpdate";
        readonly string networkUDCStatusUpdate = "networkUDCStatusUpdate";
        readonly string saveAppListToFile = "SaveAppListToFile";
        readonly string getAppListViaMqtt = "getAppList";

        /// <summary>
        /// Invoker wrapping the opaque host object given to the constructor; the same instance is
        /// registered in the static singleton.
        /// </summary>
        private readonly PluginHostInvokerV1 _pluginHost;
        /// <summary>
        /// Starts unsignalled, is passed by ref into ApplicationListAgent, and is set by Stop.
        /// </summary>
        private ManualResetEvent _stopEvent = new ManualResetEvent(false);
        /// <summary>
        /// Signalled at the end of user-context Init once the first config has been applied; it is
        /// handed to ApplicationListAgent in the constructor and stays unset if Init throws or runs
        /// under LocalSystem.
        /// </summary>
        private readonly ManualResetEvent _initializationDone;
        private ApplicationListAgent _applicationListAgent;
        private UtillizationMetricsTelemetryLogger _telemetryLogger;
        /// <summary>
        /// Plugin-wide cancellation source, cancelled and disposed in Stop; the hardware-monitor
        /// loop checks it too, so Stop ends any run, not only the one tied to the current per-task
        /// source.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Cancellation source of the current hardware-monitor task; replaced on each start and
        /// disposed only once its task has ended or been waited on.
        /// </summary>
        private CancellationTokenSource _ctsHwMonitorTask;
        private Task _hwMonitorTask;
        /// <summary>
        /// Latest config requested while an older monitor task is still shutting down; a later
        /// request overwrites an earlier one, StopHwMonitorTask clears both, and whichever path
        /// performs the restart consumes and nulls them.
        /// </summary>
        private HwMonitorConfigSignature? _pendingHwMonitorConfigSignature;
        private string _pendingHwMonitorConfigPolicy;
        /// <summary>
        /// Guards _hwMonitorTask, _ctsHwMonitorTask, both pending fields and
        /// _currentHwMonitorConfigSignature; waits on an old task happen outside the lock, so other
        /// callers are not blocked while a task drains.
        /// </summary>
        private readonly object _hwMonitorSync = new object();
        /// <summary>
        /// Time a stop or restart blocks for the old task: one sample rate plus five seconds, for
        /// instance fifteen seconds for a ten-second rate. As a static readonly field it is
        /// computed once at type initialisation, so later changes to SampleRate do not alter it.
        /// </summary>
        private static readonly TimeSpan HwMonitorShutdownTimeout =
            RequirementsProvider.SampleRate + TimeSpan.FromSeconds(5);
        /// <summary>
        /// Signature of the config the running task was started with; Empty, the default with null
        /// JSON, means unknown and never counts as unchanged in OnConfigChangeSystemContext, so it
        /// always leads to a restart.
        /// </summary>
        private HwMonitorConfigSignature _currentHwMonitorConfigSignature = HwMonitorConfigSignature.Empty;
        private PowerModeChangeObserver _powerModeChangeObserver;
        /// <summary>
        /// Created only in system context when the odometer dataset is enabled and its WMI source
        /// is available; Odometer.ConfigUpdate receives it by ref on each config update.
        /// </summary>
        private EvritraOdometerHandler OdometerHandler = null;
        /// <summary>
        /// Created when the location dataset is enabled, at Init or at the first config update that
        /// enables it; disabling only stops it and keeps the reference, so a later enable calls
        /// ReceiveConfigUpdate on the stopped collector.
        /// </summary>
        private DeviceLocationTelemetryCollector _deviceLocationCollector = null;

        public static readonly Guid CoreTelemetryPluginId = Guid.Parse("FD9955EB-4FA6-4653-82D6-8C9785A95427");
        private EventDataLoggingProvider loggingProvider;
        private SensitivityAnalyzer sensitivityAnalyzer;
        private DataRetrievalManager dataRetrievalManager;
        /// <summary>
        /// Static host reference set only by GetSampleWindowAndRateFromCustomSettings, which reads
        /// through it instead of _pluginHost because that method is static.
        /// </summary>
        private static PluginHostInvokerV1 _pluginHostInvoker;

        // Device_Utilization dataset ID
        private const string DeviceUtilizationDatasetId = "0F9D8876-4808-42C0-A508-150E828D0AA5";

        /// <summary>
        /// The singleton is registered first, so static LogMessage and Send already reach the host
        /// while the agents below are constructed; _initializationDone must exist before
        /// ApplicationListAgent receives it.
        /// </summary>
        public CoreTelemetryPlugin(object pluginHost)
        {
            _pluginHost = new PluginHostInvokerV1(pluginHost);

            // initialize plugin host singleton
            PluginHostSingleton.SetInstance(_pluginHost);

            _initializationDone = new ManualResetEvent(false);
            _applicationListAgent = new ApplicationListAgent(_pluginHost, _initializationDone, ref _stopEvent);
            _cancellationTokenSource = new CancellationTokenSource();
            loggingProvider = new EventDataLoggingProvider();
            sensitivityAnalyzer = new SensitivityAnalyzer(_pluginHost);
            dataRetrievalManager = new DataRetrievalManager(_pluginHost);
        }

        /// <summary>
        /// True only when the process token's user SID equals the well-known LocalSystem SID; this
        /// decides which branch of Init, OnNotification and Stop runs.
        /// </summary>
        public static bool IsSystemUser()
        {
            // Get the current Windows identity (not WindowsPrincipal, to a avoid the linq)
            WindowsIdentity currentIdentity = WindowsIdentity.GetCurrent();

            // Compare the User SID from the token with the LocalSystem SID
            SecurityIdentifier systemSid = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            SecurityIdentifier userSid = new SecurityIdentifier(UserIdentity.GetSid(currentIdentity));

            // If the identity's SID equals the LocalSystem SID, the process is running under SYSTEM
            return userSid != null && systemSid != null && userSid.Equals(systemSid);
        }

        /// <summary>
        /// Thin wrapper over the shared config check, using the device-location dataset ID.
        /// </summary>
        private bool IsDeviceLocationEnabled(string configPolicy)
        {
            if (ConfigUtility.IsDatasetEnabledInConfig(configPolicy, DeviceLocationDatasetSettings.datasetId, _pluginHost))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Runs once after construction. A user-context instance fetches the config and primes the
        /// application-list agent; a LocalSystem instance starts the odometer, location collector
        /// and hardware-monitor task. Every exception is caught and logged at Debug, so a failure
        /// part-way leaves later components unstarted without reporting anything to the host.
        /// </summary>
        public void Init()
        {

            _pluginHost.LogMessage(LogSeverity.Debug, $"{MethodBase.GetCurrentMethod().Name}::Init : ");
            try
            {
                if (!IsSystemUser())
                {
                    _pluginHost.LogMessage(LogSeverity.Debug, $"{MethodBase.GetCurrentMethod().Name}::user level : ");

                    // Get-DeviceConfig replies with a Result envelope whose
                    // cppCliMessage.response.data is itself JSON text; its configPolicy property
                    // is another JSON string, which later code parses again to find datasets.
                    string configPolicy = JObject.Parse(Newtonsoft.Json.JsonConvert.DeserializeObject<Evritra.Udc.ClientBroker.Dotnet.Result>(_pluginHost.Send("Get-DeviceConfig", "")).cppCliMessage.response.data).Value<string>("configPolicy");

                    // get register and network status (sends Get-UdcStatus; response arrives via OnNotification)
                    _applicationListAgent.getRegiterAndNetworkStatus();

                    // attempt to upload appinfo attributes on service start when config is already available
                    if (!_applicationListAgent.isAppInfoAttributesTelemetryPresentAndLogged(configPolicy))
                    {
                        // Runs only when the agent reports that the app-info telemetry is not
                        // already present and logged, so the agent's own check decides whether
                        // config is applied at start.
                        _applicationListAgent.configSettings(configPolicy);
                    }

                    // Reached only if every step above succeeded; an exception skips it and the
                    // event stays unset.
                    _initializationDone.Set();

                }
                else if (IsSystemUser())
                {
                    _pluginHost.LogMessage(LogSeverity.Debug, $"{MethodBase.GetCurrentMethod().Name}::system level : ");

                    // System context only requests the UDC status; replies come through
                    // OnNotification, whose system branch does not act on the status commands.
                    _pluginHost.Send("Get-UdcStatus", "");

                    // Power mode change observer.
                    // Must be created before the HwMonitor task is started.
                    _powerModeChangeObserver = new PowerModeChangeObserver(_pluginHost);
                    // Initialised before the telemetry logger and before StartHwMonitorTask,
                    // because each HwMonitorAgent is built with this observer.
                    _powerModeChangeObserver.Initialize();

                    // Telemetry logger that uses independent upload logic (no dependency on loggingProvider)
                    _telemetryLogger = new UtillizationMetricsTelemetryLogger(_pluginHost);

                    _pluginHost.LogMessage(LogSeverity.Debug, $"{MethodBase.GetCurrentMethod().Name}::Starting HwMonitor : ");

                    /* Retreive device configuration */
                    string configPolicy = JObject.Parse(Newtonsoft.Json.JsonConvert.DeserializeObject<Evritra.Udc.ClientBroker.Dotnet.Result>(_pluginHost.Send("Get-DeviceConfig", "")).cppCliMessage.response.data).Value<string>("configPolicy");
                    
                    // The odometer handler is created at most once; when the dataset is enabled
                    // but either the WMI source is unavailable or a handler already exists, the
                    // else branch logs an error.
                    if (ConfigUtility.IsDatasetEnabledInConfig(configPolicy, Guid.Parse(Odometer.datasetId), _pluginHost))
                    {
                        // The Odometer is working ask handler to register instance
                        if (Odometer.IsOdometerWMIAvailable(_pluginHost) && OdometerHandler == null)
                        {
                            OdometerHandler = new EvritraOdometerHandler(_pluginHost);
                            OdometerHandler.Start();
                        }
                        else
                        {
                           _pluginHost?.LogMessage(LogSeverity.Error, $"{MethodBase.GetCurrentMethod().Name} + Evritra_Odometer WMI instance cannot be accessed or not available");
                        }
                    }
                    else
                    {
                        _pluginHost.LogMessage(LogSeverity.Info, $"{MethodBase.GetCurrentMethod().Name}::OdometerDataset not enabled in conf. ");
                    }

                   // Start DeviceLocation telemetry Location Collector
                    if (IsDeviceLocationEnabled(configPolicy))
                    {
                        // The whole dataset object from the policy is given to the collector's
                        // Init.
                        JObject deviceLocationDataset = ConfigUtility.GetDatasetFromConfig(configPolicy,
                        DeviceLocationDatasetSettings.datasetId, _pluginHost);
                        _deviceLocationCollector = new DeviceLocationTelemetryCollector();
                        _deviceLocationCollector.Init(deviceLocationDataset);
                    }
                    else
                    {
                        _pluginHost.LogMessage(LogSeverity.Info, $"{MethodBase.GetCurrentMethod().Name}::LocationDataset not enabled.");
                    }

                    // start HwMonitor task
                    RequirementsProvider requirementsProvider = new RequirementsProvider(_pluginHost);
                    // A signature that cannot be computed falls back to Empty, which the next
                    // config update never treats as unchanged, so that update restarts the task.
                    if (!TryCreateHwMonitorConfigSignature(configPolicy, out var initialSignature))
                    {
                        initialSignature = HwMonitorConfigSignature.Empty;
                        _pluginHost.LogMessage(LogSeverity.Info, "Init::failed to compute HW monitor config signature - proceeding with restart");
                    }

                    // On a fresh instance no task exists yet, so this takes the direct-start path
                    // in StartHwMonitorTask and returns without waiting.
                    StartHwMonitorTask(configPolicy, initialSignature, "Init");
                }
            }
            catch (Exception ex)
            {
                _pluginHost.LogMessage(LogSeverity.Debug, $"{MethodBase.GetCurrentMethod().Name}::exception thrown : {ex.Message}");
            }

        }

        /// <summary>
        /// Dispatches one host message by command name and account context; several if blocks are
        /// tested but a command string matches at most one. The return value is always the empty
        /// string, and any exception, including malformed JSON in data, is logged at Debug and
        /// swallowed.
        /// </summary>
        public string OnNotification(string command, string data)
        {
            _pluginHost.LogMessage(LogSeverity.Debug, "onNotification command: " + command);
            string action_response = "";

            try
            {
                if (IsSystemUser())
                {
                    // The system branch acts only on save-to-file and config-update commands.
                    if (command == saveAppListToFile)
                    {
                        // The raw notification data is passed to the agent unchanged.
                        _applicationListAgent.generateAppListFile(data);
                    }

                    if (command == receiveConfigUpdate)
                    {
                        // handle config update for the plugin
                        string configPolicy = JObject.Parse(data).Value<string>("configPolicy");
                        // Config updates carry the policy as a configPolicy string property of
                        // data, not inside a Result envelope as at Init; the monitor, odometer and
                        // location steps run in that order under one try, so a throw in an earlier
                        // step skips the later ones.
                        OnConfigChangeSystemContext(configPolicy);
                        Odometer.ConfigUpdate(configPolicy, ref OdometerHandler, _pluginHost);

                        // handle event location telemetry configUpdate
                        if (IsDeviceLocationEnabled(configPolicy))
                        {
                            JObject location = ConfigUtility.GetDatasetFromConfig(configPolicy,
                            DeviceLocationDatasetSettings.datasetId, _pluginHost);

                            // First enable after start creates and initialises the collector;
                            // after that, updates go to ReceiveConfigUpdate.
                            if (_deviceLocationCollector == null)
                            {
                                _deviceLocationCollector = new DeviceLocationTelemetryCollector();
                                _deviceLocationCollector.Init(location);
                            }
                            else
                            {
                                _deviceLocationCollector.ReceiveConfigUpdate(location);
                            }
                        }
                        else
                        {
                            // Disabling only stops the collector; the reference is kept, so a
                            // later enable takes the ReceiveConfigUpdate path rather than Init.
                            if (_deviceLocationCollector != null)
                            {
                                _deviceLocationCollector.Stop();
                            }
                        }
                    }
                }
                else
                {
                    // The user branch handles config, registration, network and app-list commands;
                    // save-to-file is ignored here.
                    if (command == receiveConfigUpdate)
                    {
                        string configPolicy = JObject.Parse(data).Value<string>("configPolicy");
                        if (!_applicationListAgent.isAppInfoAttributesTelemetryPresentAndLogged(configPolicy))
                        {
                            _applicationListAgent.configSettings(configPolicy);
                        }
                    }

                    if (command == registerUDCStatusUpdate)
                    {
                        // Only the exact value registered triggers an upload; the static flag
                        // marks this upload as following a new registration.
                        if (data == "registered")
                        {
                            ApplicationListAgent.isNewRegisteration = true;
                            _applicationListAgent.tryUploadApplicationListOnThread();
                        }
                    }

                    if (command == networkUDCStatusUpdate)
                    {
                        if (data == "connected")
                        {
                            // The reconnect flag is cleared before the upload starts, so a second
                            // connected message does not queue another upload; the connected state
                            // is set again below in either case.
                            if (ApplicationListAgent.uploadAppListOnReconnect == true)
                            {
                                ApplicationListAgent.uploadAppListOnReconnect = false;
                                ApplicationListAgent.isNetworkConnected = true;
                                _applicationListAgent.tryUploadApplicationListOnThread();
                            }
                        }

                        // Any value other than connected or disconnected leaves isNetworkConnected
                        // unchanged.
                        if (data == "disconnected")
                        {
                            ApplicationListAgent.isNetworkConnected = false;
                        }
                        else if (data == "connected")
                        {
                            ApplicationListAgent.isNetworkConnected = true;
                        }
                    }

                    if (command == getAppListViaMqtt)
                    {
                        bool isEnableToTransmitInfo = false;
                        JObject udcTable = JObject.Parse(data);
                        // Null-conditional indexing yields null when any level of
                        // udc-message.action.cmd_param.packageTypes is missing, which takes the
                        // default collect path below.
                        if (udcTable["udc-message"]?["action"]?["cmd_param"]?["packageTypes"] != null)
                        {
                            string packageTypes = udcTable["udc-message"]["action"]["cmd_param"]["packageTypes"].Value<string>();
                            // An empty value, or one containing windows-legacy in any letter case,
                            // allows collection; for example Windows-Legacy,msix matches while
                            // msix alone is rejected.
                            if (string.IsNullOrEmpty(packageTypes) || packageTypes.ToLowerInvariant().Contains("windows-legacy"))
                            {
                                _pluginHost.LogMessage(LogSeverity.Debug, $"{MethodBase.GetCurrentMethod().Name} mqtt request to collect the appList");
                                isEnableToTransmitInfo = true;
                            }
                            else
                            {
                                _pluginHost.LogMessage(LogSeverity.Debug, $"{MethodBase.GetCurrentMethod().Name} pacageTypes doesn't contains  windows-legacy parameter");
                                // A rejected request is answered with a Notify-LCP
                                // device-action-state message naming the requested packageTypes
                                // and the local time, whose %K specifier appends the local UTC
                                // offset.
                                NotifyLCPData notifyData = new NotifyLCPData();
                                notifyData.notify = "deviceactionstate";
                                DateTime localTime = DateTime.Now;
                                string iso8601LocalTime = localTime.ToString("yyyy-MM-ddTHH:mm:ss%K");
                                notifyData.param = "{\"action_cmd\": \"getAppList\", \"value\": \"4\",\"action_param\": \"\",\"failure_reason\": \"packagetypes="
                                    + packageTypes + " not supported\",\"at\": \"" + iso8601LocalTime + "\"}";
                                _pluginHost.Send("Notify-LCP", JsonConvert.SerializeObject(notifyData));
                            }
                        }
                        else
                        {
                            _pluginHost.LogMessage(LogSeverity.Debug, $"{MethodBase.GetCurrentMethod().Name} mqtt request to collect the appList default");
                            isEnableToTransmitInfo = true;
                        }

                        if (isEnableToTransmitInfo)
                        {
                            // The static flag marks the upload as answering a request rather than
                            // a registration or reconnect.
                            ApplicationListAgent.isMqttRequest = true;
                            _applicationListAgent.tryUploadApplicationListOnThread();
                        }
                    }
                }
                return action_response;
            }
            catch (Exception ex)
            {
                _pluginHost.LogMessage(LogSeverity.Debug, $"{MethodBase.GetCurrentMethod().Name}::exception thrown : {ex.Message}");
                return action_response;
            }
        }

        /// <summary>
        /// Shuts down in a fixed order: collectors and the agent, then the power observer, stop
        /// event and plugin-wide cancellation, then the hardware-monitor task, and under
        /// LocalSystem the drivers last. Unlike Init nothing here is inside a try, so an exception
        /// from an earlier Stop call skips the later steps.
        /// </summary>
        public void Stop()
        {
            _pluginHost.LogMessage(LogSeverity.Debug, " Stop : Enter");

            if (OdometerHandler != null)
            {
                OdometerHandler.Stop();
            }

            if (_deviceLocationCollector != null)
            {
                _deviceLocationCollector.Stop();
            }

            if (_applicationListAgent != null)
            {
                _applicationListAgent.Stop();
            }

            _powerModeChangeObserver?.Stop();
            _stopEvent.Set();

            // Cancelling the plugin-wide source makes the monitor loop condition false at its next
            // check, alongside the per-task cancellation that StopHwMonitorTask issues.
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource?.Dispose();

            // May block for up to HwMonitorShutdownTimeout; if the task is still running after
            // that, cleanup moves to a continuation and Stop carries on.
            StopHwMonitorTask("PluginStop");

            if (IsSystemUser())
            {
                // Driver removal runs only after the monitor task has been cancelled and waited
                // on.
                StopDrivers();
            }

            _pluginHost.LogMessage(LogSeverity.Debug, "Stop message received by CoreTelemetryPlugin");
        }

        /// <summary>
        /// Each of the two listed drivers is stopped and then deleted, one driver at a time, in
        /// list order.
        /// </summary>
        private void StopDrivers()
        {
            var driverList = new ReadOnlyCollection<string>(new string[] { "R0CoretelemetryPlugin", "InpOutx64" });
            foreach (string driverName in driverList)
            {
                StopDriver("stop", driverName);
                StopDriver("delete", driverName);
            }
        }

        /// <summary>
        /// Runs sc.exe from the system directory with the command and driver name, with no window
        /// and redirected output, and logs what it printed. Any exception, such as Process.Start
        /// failing, is logged at Debug and swallowed, so the remaining drivers are still processed.
        /// </summary>
        private void StopDriver(string command, string driverName)
        {
            try
            {
                using (var process = new Process())
                {
                    string scFilePath = Path.Combine(Environment.SystemDirectory, "sc.exe");
                    process.StartInfo.FileName = scFilePath;
                    process.StartInfo.Arguments = $"{command} {driverName}";
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.RedirectStandardError = true;
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.CreateNoWindow = true;

                    process.Start();

                    // Standard output is read to its end before standard error, then WaitForExit
                    // is called, so the logged text is complete.
                    string output = process.StandardOutput.ReadToEnd();
                    string error = process.StandardError.ReadToEnd();
                    process.WaitForExit();

                    _pluginHost.LogMessage(LogSeverity.Debug, $"Command Output for {driverName}: {output}");
                    if (!string.IsNullOrEmpty(error))
                    {
                        _pluginHost.LogMessage(LogSeverity.Debug, $"Error for {driverName}: {error}");
                    }
                }
            }
            catch (Exception e)
            {
                _pluginHost.LogMessage(LogSeverity.Debug, $"An error occurred while stopping {driverName}: {e.Message}");
            }
        }

        /// <summary>
        /// Starts the monitor task, or replaces a running one with the given policy. With no live
        /// task it starts at once. Otherwise it records the policy as pending, cancels the current
        /// task and waits up to HwMonitorShutdownTimeout; the new task starts either here after the
        /// wait or later from a continuation. Concurrent calls resolve to the most recent pending
        /// policy, and only the path whose snapshot still matches _hwMonitorTask restarts.
        /// </summary>
        private void StartHwMonitorTask(string configPolicy, HwMonitorConfigSignature signature, string reason)
        {
            CancellationTokenSource activeCts;
            Task activeTask;

            lock (_hwMonitorSync)
            {
                // IsCompleted is also true for faulted and cancelled tasks, so any finished task
                // is replaced directly.
                if (_hwMonitorTask == null || _hwMonitorTask.IsCompleted || _hwMonitorTask.IsCanceled)
                {
                    // A direct start clears leftovers from an earlier pending request, and the old
                    // source can be disposed because its task has ended.
                    _pendingHwMonitorConfigPolicy = null;
                    _pendingHwMonitorConfigSignature = null;
                    _ctsHwMonitorTask?.Dispose();
                    var newCts = new CancellationTokenSource();
                    _ctsHwMonitorTask = newCts;
                    _currentHwMonitorConfigSignature = signature;
                    // The lambda captures newCts, not the field, so a later replacement of
                    // _ctsHwMonitorTask does not change which source this task observes.
                    _hwMonitorTask = Task.Run(() => StartHwMonitor(newCts, configPolicy));
                    _pluginHost.LogMessage(LogSeverity.Debug, $"StartHwMonitorTask::{reason} - started HW monitor task");
                    return;
                }

                activeTask = _hwMonitorTask;
                activeCts = _ctsHwMonitorTask;

                // Overwrites any earlier pending request; if several updates arrive while one task
                // drains, only the last one is applied.
                _pendingHwMonitorConfigPolicy = configPolicy;
                _pendingHwMonitorConfigSignature = signature;

                _pluginHost.LogMessage(LogSeverity.Debug,
                    $"{MethodBase.GetCurrentMethod().Name}::{reason} - cancelling existing HW monitor task (status: {activeTask.Status})");
                // Cancellation only signals; the task ends when its loop or collector next checks
                // the token.
                activeCts?.Cancel();
            }

            // Wait for the old task to stop before starting a new one, and short-circuit if no
            // restart is pending. WaitForHwMonitorTask is kept sync-only so the call site stays
            // readable and the async machinery is hidden inside the helper.
            if (WaitForHwMonitorTask(activeTask, reason))
            {
                // The old task has ended, so its source is disposed here, outside the lock.
                activeCts?.Dispose();

                // Restart with the latest pending config policy.
                lock (_hwMonitorSync)
                {
                    // Another caller has replaced or cleared the task since the snapshot and owns
                    // what happens next; returning avoids a second task.
                    if (!ReferenceEquals(_hwMonitorTask, activeTask))
                    {
                        return;
                    }

                    string policyToApply = _pendingHwMonitorConfigPolicy;
                    var signatureToApply = _pendingHwMonitorConfigSignature;

                    _pendingHwMonitorConfigPolicy = null;
                    _pendingHwMonitorConfigSignature = null;

                    // The pending policy is empty when StopHwMonitorTask ran during the wait,
                    // since it clears it, or when the requested policy was itself empty; either
                    // way nothing restarts and state returns to idle.
                    if (string.IsNullOrEmpty(policyToApply))
                    {
                        _hwMonitorTask = null;
                        _ctsHwMonitorTask = null;
                        _currentHwMonitorConfigSignature = HwMonitorConfigSignature.Empty;
                        _pluginHost.LogMessage(LogSeverity.Debug,
                            $"StartHwMonitorTask::{reason} - restart skipped, pending policy cleared");
                        return;
                    }

                    // Policy and signature are always set and cleared together in this class, so
                    // this branch resets to idle only if they differ.
                    if (signatureToApply == null)
                    {
                        _hwMonitorTask = null;
                        _ctsHwMonitorTask = null;
                        _currentHwMonitorConfigSignature = HwMonitorConfigSignature.Empty;
                        _pluginHost.LogMessage(LogSeverity.Info,
                            $"StartHwMonitorTask::{reason} - missing pending signature, skipping restart");
                        return;
                    }

                    var newCts = new CancellationTokenSource();
                    _ctsHwMonitorTask = newCts;
                    _currentHwMonitorConfigSignature = signatureToApply.Value;
                    // Published inside the lock, so no other caller sees the gap between clearing
                    // the pending fields and recording the new task.
                    _hwMonitorTask = Task.Run(() => StartHwMonitor(newCts, policyToApply));
                }

                _pluginHost.LogMessage(LogSeverity.Debug, $"StartHwMonitorTask::{reason} - restarted HW monitor task");
                return;
            }

            // WaitForHwMonitorTask timed out (logged there). Wire up the deferred restart as a
            // continuation so the plugin API still returns promptly.
            activeTask.ContinueWith(_ =>
            {
                // Timeout path, run on the thread pool once the old task finally ends; its source
                // is disposed only now because the task may have been reading it until then, and
                // the restart logic below matches the synchronous path.
                activeCts?.Dispose();

                lock (_hwMonitorSync)
                {
                    // A newer start, or a stop whose cleanup already ran, makes this continuation
                    // do nothing.
                    if (!ReferenceEquals(_hwMonitorTask, activeTask))
                    {
                        return;
                    }

                    string policyToApply = _pendingHwMonitorConfigPolicy;
                    var signatureToApply = _pendingHwMonitorConfigSignature;

                    _pendingHwMonitorConfigPolicy = null;
                    _pendingHwMonitorConfigSignature = null;

                    if (string.IsNullOrEmpty(policyToApply))
                    {
                        _hwMonitorTask = null;
                        _ctsHwMonitorTask = null;
                        _currentHwMonitorConfigSignature = HwMonitorConfigSignature.Empty;
                        _pluginHost.LogMessage(LogSeverity.Debug,
                            $"StartHwMonitorTask::{reason} - pending restart cancelled");
                        return;
                    }

                    if (signatureToApply == null)
                    {
                        _hwMonitorTask = null;
                        _ctsHwMonitorTask = null;
                        _currentHwMonitorConfigSignature = HwMonitorConfigSignature.Empty;
                        _pluginHost.LogMessage(LogSeverity.Info,
                            $"StartHwMonitorTask::{reason} - missing pending signature, skipping restart");
                        return;
                    }

                    var newCts = new CancellationTokenSource();
                    _ctsHwMonitorTask = newCts;
                    _currentHwMonitorConfigSignature = signatureToApply.Value;
                    _hwMonitorTask = Task.Run(() => StartHwMonitor(newCts, policyToApply));
                    _pluginHost.LogMessage(LogSeverity.Debug,
                        $"StartHwMonitorTask::{reason} - restarted HW monitor task after pending shutdown");
                }
            }, TaskScheduler.Default);
        }

        /// <summary>
        /// Cancels and waits for the current task and returns the class to idle: no task, no
        /// source, no pending request and an Empty signature. Pending requests are cleared first,
        /// so a restart waiting in StartHwMonitorTask or its continuation finds nothing to apply
        /// and stands down.
        /// </summary>
        private void StopHwMonitorTask(string reason)
        {
            CancellationTokenSource activeCts;
            Task activeTask;

            lock (_hwMonitorSync)
            {
                _pendingHwMonitorConfigPolicy = null;
                _pendingHwMonitorConfigSignature = null;

                // With no task, any stray source is disposed and the signature reset, so the next
                // config update restarts rather than skipping.
                if (_hwMonitorTask == null)
                {
                    _ctsHwMonitorTask?.Dispose();
                    _ctsHwMonitorTask = null;
                    _currentHwMonitorConfigSignature = HwMonitorConfigSignature.Empty;
                    _pluginHost.LogMessage(LogSeverity.Debug,
                        $"StopHwMonitorTask::{reason} - no active HW monitor task");
                    return;
                }

                activeTask = _hwMonitorTask;
                activeCts = _ctsHwMonitorTask;

                _pluginHost.LogMessage(LogSeverity.Debug,
                    $"{MethodBase.GetCurrentMethod().Name}::{reason} - cancelling HW monitor task (status: {activeTask.Status})");
                activeCts?.Cancel();
            }

            // Wait for the task to stop before nulling references/disposing the CTS — the task may
            // still be referencing the CTS. If the wait times out, finish cleanup on the task's
            // continuation thread to avoid stalling the caller.
            if (WaitForHwMonitorTask(activeTask, reason))
            {
                // The task has ended, so disposing its source here cannot disturb it; fields are
                // cleared only if no restart replaced the task during the wait.
                activeCts?.Dispose();

                lock (_hwMonitorSync)
                {
                    if (ReferenceEquals(_hwMonitorTask, activeTask))
                    {
                        _hwMonitorTask = null;
                        _ctsHwMonitorTask = null;
                        _currentHwMonitorConfigSignature = HwMonitorConfigSignature.Empty;
                        _pluginHost.LogMessage(LogSeverity.Debug,
                            $"StopHwMonitorTask::{reason} - HW monitor task stopped");
                    }
                }
                return;
            }

            // On timeout the caller returns while the task still runs; the fields keep pointing at
            // it until this continuation runs, so IsHwMonitorActive reports true in between.
            activeTask.ContinueWith(_ =>
            {
                activeCts?.Dispose();

                lock (_hwMonitorSync)
                {
                    if (ReferenceEquals(_hwMonitorTask, activeTask))
                    {
                        _hwMonitorTask = null;
                        _ctsHwMonitorTask = null;
                        _currentHwMonitorConfigSignature = HwMonitorConfigSignature.Empty;
                        _pluginHost.LogMessage(LogSeverity.Debug,
                            $"StopHwMonitorTask::{reason} - HW monitor task stopped after timeout");
                    }
                }
            }, TaskScheduler.Default);
        }

        /// <summary>
        /// Blocks the calling thread until the HW monitor task stops or the configured shutdown
        /// timeout elapses. Returns true if the task completed in time (or was aggregated through
        /// exceptions — those are logged but treated as "stopped"), false if the caller should fall
        /// back to its deferred/async cleanup path.
        /// </summary>
        private bool WaitForHwMonitorTask(Task monitorTask, string reason)
        {
            // A null task counts as already stopped.
            if (monitorTask == null)
            {
                return true;
            }

            try
            {
                // Task.Wait rethrows a faulted or cancelled task's error as AggregateException;
                // the catch below treats that as stopped because the task has in fact ended.
                if (!monitorTask.Wait(HwMonitorShutdownTimeout))
                {
                    _pluginHost.LogMessage(LogSeverity.Info,
                        $"{MethodBase.GetCurrentMethod().Name}::{reason} - timeout waiting for HW monitor task to stop ({HwMonitorShutdownTimeout.TotalMilliseconds} ms)");
                    return false;
                }

                return true;
            }
            catch (AggregateException agg)
            {
                foreach (Exception inner in agg.Flatten().InnerExceptions)
                {
                    _pluginHost.LogMessage(LogSeverity.Debug,
                        $"WaitForHwMonitorTask::{reason} - exception during HW monitor shutdown: {inner.Message}");
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any other exception from Wait also returns true, so callers dispose and clear
                // state as if the task had ended.
                _pluginHost.LogMessage(LogSeverity.Debug,
                    $"WaitForHwMonitorTask::{reason} - unexpected wait exception: {ex.Message}");
                return true;
            }
        }

        /// <summary>
        /// Body of the monitor task. It returns at once when the source is missing or already
        /// cancelled, or when the device utilization dataset is not enabled in this policy.
        /// Otherwise it opens a HwMonitorAgent, refreshes the data cache, and loops collecting
        /// metrics until this task's source or the plugin-wide source is cancelled, logging each
        /// result through the telemetry logger.
        /// </summary>
        private void StartHwMonitor(CancellationTokenSource ctsHwTask, string configPolicy)
        {
            _pluginHost.LogMessage(LogSeverity.Debug, "Enter::" + MethodBase.GetCurrentMethod().Name);
            if (ctsHwTask == null)
            {
                _pluginHost.LogMessage(LogSeverity.Info, $"{MethodBase.GetCurrentMethod().Name}::Cancellation token source not supplied");
                return;
            }

            // A restart that was requested and then superseded before the thread pool ran this
            // task ends here without opening a HwMonitorAgent.
            if (ctsHwTask.IsCancellationRequested)
            {
                _pluginHost.LogMessage(LogSeverity.Debug, $"{MethodBase.GetCurrentMethod().Name}::Cancellation requested before monitor start");
                return;
            }
            
            RequirementsProvider requirementsProvider = new RequirementsProvider(_pluginHost);
            // Check if the config policy enables the device utilization metrics dataset
            if (requirementsProvider.IsDeviceUtilizationMetricsDatasetEnabledInConfig(configPolicy))
            {
                // The agent is disposed however the loop ends, including via
                // ObjectDisposedException.
                using (HwMonitorAgent hwMonitorAgent = new HwMonitorAgent(_pluginHost, requirementsProvider, _powerModeChangeObserver))
                {
                    // The first-reading flag below is local to each run, so every restart, such as
                    // one after a changed config, logs its first reading unfiltered.
                    try
                    {
                        // Track the first telemetry event after config change using a local variable
                        bool isFirstTelemetryAfterConfigChange = true;

                        //Fetch DB and create cache - always do this at startup
                        dataRetrievalManager.FetchDbAndCache();
                        
                        // The plugin-wide source is read through ?.; when that field is null the
                        // test is not true and the loop does not run, since !null is null and null
                        // == true is false.
                        while (!ctsHwTask.Token.IsCancellationRequested && !_cancellationTokenSource?.IsCancellationRequested == true)
                        {
                            try
                            {
                                // The source is passed by ref to the agent; a null result skips
                                // this round without logging.
                                IEnumerable<HwMonitorMetric> rawMetrics = hwMonitorAgent.ObserveAndCollectMetrics(ref ctsHwTask);
                                if (rawMetrics != null)
                                {
                                    // The converter takes the host through a static field,
                                    // assigned on every iteration before converting.
                                    MetricValueOperator._pluginHost = _pluginHost;
                                    var utilizationEvent = MetricValueOperator.ConvertFromHwMonitorMetrics(requirementsProvider.GetRequirements(), rawMetrics);

                                    // If this is the first telemetry after config change, log it directly and update cache
                                    if (isFirstTelemetryAfterConfigChange)
                                    {
                                        // The first reading seeds the sensitivity cache with each
                                        // metric average that is not NaN and is logged without
                                        // filtering, giving a baseline for later readings.
                                        _pluginHost.LogMessage(LogSeverity.Error, "Logging FIRST telemetry after config change");
                                     
                                        // Update cache with the first reading
                                        if (utilizationEvent != null && utilizationEvent.Metrics != null)
                                        {
                                            foreach (var metric in utilizationEvent.Metrics.Where(m => !float.IsNaN(m.Avg)))
                                            {
                                                _pluginHost.LogMessage(LogSeverity.Error, "Updating Cache with the latest avg values");
                                                sensitivityAnalyzer.UpdateCache(metric.Name, metric.Avg);
                                            }
                                        }
                                        
                                        // Log telemetry directly without sensitivity filter
                                        if (utilizationEvent != null) _telemetryLogger.LogTelemetry(utilizationEvent);

                                        // No longer the first telemetry
                                        isFirstTelemetryAfterConfigChange = false;
                                    }
                                    else
                                    {
                                        // Normal telemetry collection with sensitivity filter
                                        Dictionary<string, MetricFilterConfig> filterByMetricsFromConfig = MetricFilterConfig.GetMetricsFilterDict(configPolicy);
                                        // Later readings pass through the sensitivity analyzer
                                        // with per-metric filters re-parsed from the policy on
                                        // every iteration; a null result logs nothing.
                                        utilizationEvent = sensitivityAnalyzer.GetEventsApplicableToLog(utilizationEvent, filterByMetricsFromConfig);
                                        if (utilizationEvent != null) _telemetryLogger.LogTelemetry(utilizationEvent);
                                    }
                                }
                            }
                            catch (ObjectDisposedException ode)
                            {
                                // A disposed object ends the loop at once instead of retrying.
                                _pluginHost.LogMessage(LogSeverity.Debug, $"{MethodBase.GetCurrentMethod().Name}:: Object disposed exception thrown: {ode.Message}");
                                break;
                            }
                            catch (Exception ex)
                            {
                                _pluginHost.LogMessage(LogSeverity.Debug, $"{MethodBase.GetCurrentMethod().Name}::exception thrown: {ex.Message}");

                                // Optional backoff before retrying
                                if (ctsHwTask.Token.WaitHandle.WaitOne(Convert.ToInt32(RequirementsProvider.SampleWindow.TotalMilliseconds)))
                                {
                                    break;
                                }
                            }
                        }
                    }
                    catch (ObjectDisposedException ode)
                    {
                        _pluginHost.LogMessage(LogSeverity.Debug, $"{MethodBase.GetCurrentMethod().Name}:: Object disposed exception thrown: {ode.Message}");
                    }
                }
            }
            else
            {
                _pluginHost.LogMessage(LogSeverity.Debug, $"{MethodBase.GetCurrentMethod().Name}::device utilization dataset not enabled in config policy");
            }
            _pluginHost.LogMessage(LogSeverity.Debug, "Exit::" + MethodBase.GetCurrentMethod().Name);
        }
        /// <summary>
        /// Config-update handler for LocalSystem. With the device utilization dataset enabled it
        /// restarts the monitor task unless the task is live and its stored signature equals a
        /// freshly computed one; with the dataset disabled it stops the task. Exceptions are logged
        /// at Debug and the exit is still logged.
        /// </summary>
        private void OnConfigChangeSystemContext(string configPolicy)
        {
            _pluginHost.LogMessage(LogSeverity.Debug,
                $"{MethodBase.GetCurrentMethod().Name}: enter");

            try
            {
                var requirementsProvider = new RequirementsProvider(_pluginHost);

                if (requirementsProvider
                    .IsDeviceUtilizationMetricsDatasetEnabledInConfig(configPolicy))
                {
                    // When no signature can be computed the task restarts with Empty, which can
                    // never match, so each following update restarts too until one computes
                    // successfully.
                    if (!TryCreateHwMonitorConfigSignature(configPolicy, out var newSignature))
                    {
                        _pluginHost.LogMessage(LogSeverity.Info,
                            $"{MethodBase.GetCurrentMethod().Name}: unable to compute HW monitor config signature - forcing restart");
                        newSignature = HwMonitorConfigSignature.Empty;
                    }
                    else
                    {
                        // Skipping needs all three: a live task, a known signature, and equal
                        // canonical JSON together with equal sample window and rate ticks.
                        if (IsHwMonitorActive() && !_currentHwMonitorConfigSignature.IsEmpty &&
                            _currentHwMonitorConfigSignature.Equals(newSignature))
                        {
                            _pluginHost.LogMessage(LogSeverity.Debug,
                                $"{MethodBase.GetCurrentMethod().Name}: DUMetrics config unchanged - skipping HW monitor restart");
                            return;
                        }
                    }

                    _pluginHost.LogMessage(LogSeverity.Debug,
                        $"{MethodBase.GetCurrentMethod().Name}: DUMetrics enabled - ensuring HW monitor restart");

                    StartHwMonitorTask(configPolicy, newSignature, "ConfigUpdate");
                }
                else
                {
                    _pluginHost.LogMessage(LogSeverity.Debug,
                        $"{MethodBase.GetCurrentMethod().Name}: DUMetrics disabled - stopping HW monitor task");
                    StopHwMonitorTask("ConfigDisabled");
                }
            }
            catch (Exception ex)
            {
                _pluginHost.LogMessage(LogSeverity.Debug,
                    $"{MethodBase.GetCurrentMethod().Name}::exception thrown : {ex.Message}");
            }

            _pluginHost.LogMessage(LogSeverity.Debug,
                $"{MethodBase.GetCurrentMethod().Name}::OnConfigChange exit");
        }

        /// <summary>
        /// Returns the registry sample window when the host reports custom settings enabled and the
        /// stored text parses as a TimeSpan, so 00:05:00 gives five minutes; otherwise it returns
        /// TimeSpan.MinValue, a sentinel callers must check. The invoker is stored in the static
        /// field before use.
        /// </summary>
        public static TimeSpan GetSampleWindowAndRateFromCustomSettings(PluginHostInvokerV1 pluginHostInvoker)
        {
            _pluginHostInvoker = pluginHostInvoker;
            // The reply is unwrapped from its Result envelope and isCustomSettingEnabled read as
            // bool; a missing flag or non-JSON reply throws out of this method, which has no
            // catch.
            if (JObject.Parse(JsonConvert.DeserializeObject<Result>(_pluginHostInvoker?.Send("VerifyCustomSettingsEnabledCommand", "")).cppCliMessage.response.data)["isCustomSettingEnabled"].Value<bool>())
            {
                // Only sample_window is read here; an empty or unparsable value falls through to
                // the MinValue return.
                string readSampleWindow = RegistryUtility.GetStringValue("sample_window", "SOFTWARE\\Evritra\\UDC\\CustomSettings", "SYSTEM");
                //check for empty string
                if (!string.IsNullOrEmpty(readSampleWindow))
                {
                    if (TimeSpan.TryParse(readSampleWindow, out TimeSpan readSampleWindowSpan))
                    {
                        return readSampleWindowSpan;
                    }
                }
            }
            return TimeSpan.MinValue;//minvalue is returned only when config is not available, empty or invalid value is present
        }

        /// <summary>
        /// Snapshot taken under the lock; a task counts as live if it exists and has not finished
        /// in any state.
        /// </summary>
        private bool IsHwMonitorActive()
        {
            lock (_hwMonitorSync)
            {
                return _hwMonitorTask != null && !_hwMonitorTask.IsCompleted && !_hwMonitorTask.IsCanceled;
            }
        }

        /// <summary>
        /// Builds a comparable fingerprint of the device utilization config: the dataset object
        /// with keys sorted, serialised without whitespace, plus the current static sample window
        /// and rate. Returns false, leaving Empty, when the dataset is absent, the policy cannot be
        /// parsed, or anything throws.
        /// </summary>
        private bool TryCreateHwMonitorConfigSignature(string configPolicy, out HwMonitorConfigSignature signature)
        {
            signature = HwMonitorConfigSignature.Empty;

            try
            {
                if (!TryGetDeviceUtilizationDataset(configPolicy, out JObject datasetToken))
                {
                    return false;
                }

                JToken canonicalDataset = CanonicalizeToken(datasetToken);
                if (canonicalDataset == null)
                {
                    return false;
                }

                string canonicalJson = canonicalDataset.ToString(Newtonsoft.Json.Formatting.None);

                // Window and rate come from RequirementsProvider's static values at call time, not
                // from the JSON, so a change there alone also changes the signature.
                TimeSpan sampleWindowFromConfig = RequirementsProvider.SampleWindow;
                TimeSpan sampleRateFromConfig = RequirementsProvider.SampleRate;

                signature = new HwMonitorConfigSignature(canonicalJson, sampleWindowFromConfig, sampleRateFromConfig);
                return true;
            }
            catch (Exception ex)
            {
                _pluginHost.LogMessage(LogSeverity.Info,
                    $"TryCreateHwMonitorConfigSignature::exception thrown while computing signature: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Finds the first entry under udc_config.telemetry_policy.datasets whose dataset_id equals
        /// the device utilization ID ignoring case; entries that are not objects are skipped.
        /// Returns false for a missing path, no match, or unparsable JSON, and only the last case
        /// is logged.
        /// </summary>
        private bool TryGetDeviceUtilizationDataset(string configPolicy, out JObject datasetToken)
        {
            datasetToken = null;

            try
            {
                JObject root = JObject.Parse(configPolicy);
                JArray datasets = root["udc_config"]?["telemetry_policy"]?["datasets"] as JArray;

                if (datasets == null)
                {
                    return false;
                }

                foreach (JObject dataset in datasets.OfType<JObject>())
                {
                    string datasetId = dataset["dataset_id"]?.ToString();
                    if (string.Equals(datasetId, DeviceUtilizationDatasetId, StringComparison.OrdinalIgnoreCase))
                    {
                        datasetToken = dataset;
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                _pluginHost.LogMessage(LogSeverity.Info,
                    $"TryGetDeviceUtilizationDataset::failed to parse config policy: {ex.Message}");
            }

            return false;
        }

        /// <summary>
        /// Returns a deep copy in which every object's properties are reordered by ordinal name,
        /// recursively, so policies differing only in key order serialise the same; arrays keep
        /// their element order. Example: {"b":1,"a":{"d":2,"c":3}} becomes
        /// {"a":{"c":3,"d":2},"b":1}, and ordinal order puts Z before a.
        /// </summary>
        private static JToken CanonicalizeToken(JToken token)
        {
            if (token == null)
            {
                return null;
            }

            switch (token.Type)
            {
                case JTokenType.Object:
                    JObject originalObj = (JObject)token;
                    var sortedObj = new JObject();
                    foreach (JProperty prop in originalObj.Properties().OrderBy(p => p.Name, StringComparer.Ordinal))
                    {
                        sortedObj.Add(prop.Name, CanonicalizeToken(prop.Value));
                    }
                    return sortedObj;

                case JTokenType.Array:
                    JArray originalArr = (JArray)token;
                    var sortedArr = new JArray();
                    foreach (JToken item in originalArr)
                    {
                        sortedArr.Add(CanonicalizeToken(item));
                    }
                    return sortedArr;

                default:
                    return token.DeepClone();
            }
        }

        /// <summary>
        /// Value type compared field by field: ordinal equality of the canonical JSON and exact
        /// tick counts of window and rate. Its default value, with null JSON and zero ticks, serves
        /// as Empty.
        /// </summary>
        private readonly struct HwMonitorConfigSignature : IEquatable<HwMonitorConfigSignature>
        {
            public string DatasetJson { get; }
            public long SampleWindowTicks { get; }
            public long SampleRateTicks { get; }

            public HwMonitorConfigSignature(string datasetJson, TimeSpan sampleWindow, TimeSpan sampleRate)
            {
                DatasetJson = datasetJson;
                SampleWindowTicks = sampleWindow.Ticks;
                SampleRateTicks = sampleRate.Ticks;
            }

            /// <summary>
            /// A computed signature always holds serialised text, so only the default value has
            /// null JSON and reports IsEmpty.
            /// </summary>
            public bool IsEmpty => DatasetJson == null;

            public bool Equals(HwMonitorConfigSignature other)
            {
                return string.Equals(DatasetJson, other.DatasetJson, StringComparison.Ordinal) &&
                       SampleWindowTicks == other.SampleWindowTicks &&
                       SampleRateTicks == other.SampleRateTicks;
            }

            public override bool Equals(object obj)
            {
                return obj is HwMonitorConfigSignature other && Equals(other);
            }

            /// <summary>
            /// Mixes the three fields with a 17 and 23 multiply-add that wraps inside unchecked;
            /// string hash codes can differ between processes, so the result is meaningful only
            /// within one run.
            /// </summary>
            public override int GetHashCode()
            {
                unchecked
                {
                    int hash = 17;
                    hash = hash * 23 + (DatasetJson?.GetHashCode() ?? 0);
                    hash = hash * 23 + SampleWindowTicks.GetHashCode();
                    hash = hash * 23 + SampleRateTicks.GetHashCode();
                    return hash;
                }
            }

            /// <summary>
            /// Same as new HwMonitorConfigSignature() with every field at its default.
            /// </summary>
            public static HwMonitorConfigSignature Empty => default;
        }
    }
}
