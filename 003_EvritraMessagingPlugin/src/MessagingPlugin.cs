/*
 * Runs a messaging plugin that, after Init, starts a background loop. The loop waits a minute,
 * then once per processing interval (six hours unless a custom setting overrides it) downloads a
 * message digest and passes its sorted messages to an orchestrator built from evaluators, a scorer
 * and toast and popup notifications. Host commands arrive through OnNotification and are routed by
 * name to config reloads, on-demand show and hide requests, network reconnect handling, and
 * package-install triggers that reload digests after a five-minute delay. Show requests that
 * arrive before Init completes are queued under _initLock, drained on the captured UI context, and
 * their callers block for up to fifteen seconds. Shared flags let power-mode resume and session
 * lock events interrupt or skip processing, and Stop tears down the components, unsubscribes from
 * events and cancels the loop.
 */
using Evritra.MessagingPlugin.Applicability;
using Evritra.MessagingPlugin.Common;
using Evritra.MessagingPlugin.DigestHandler;
using Evritra.MessagingPlugin.GMA;
using Evritra.MessagingPlugin.Notification;
using Evritra.MessagingPlugin.Providers;
using Evritra.MessagingPlugin.ResponseManagers;
using Evritra.MessagingPlugin.Telemetry;
using Evritra.MessagingPlugin.Utils;
using Evritra.MessagingPlugin.WarrantyChecker;
using Evritra.PluginUtilities;
using Evritra.Udc.ClientBroker.Dotnet;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PluginUtilities;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
namespace Evritra.MessagingPlugin
{
    /// <summary>
    /// The public entry points are the constructor, Init, OnNotification and Stop. The processing
    /// loop and on-demand handling depend on components that Init builds.
    /// </summary>
    public class MessagingPlugin : IPluginV1
    {
        /// <summary>
        /// Passed to ConfigUtility.GetAppSettingsFromConfig as the key under which this plugin's
        /// settings are read.
        /// </summary>
        public static readonly string MessagePluginGuid = "46C44A27-EAAD-4593-9AA0-8FA0F87BF955";
        internal static readonly string MessageCurrentSchemaVersion = "2.0";

        private readonly PluginHostInvokerV1 _pluginHost;

        private readonly DigestManager _digestManager;

        private OTATriggerManager _otaTriggerManager;

        private readonly WarrantyChecker.WarrantyChecker _warrantyChecker;
        private readonly global::PluginUtilities.SmartMessageUtility _smartMessageHelper;
        private global::PluginUtilities.EventLogMonitor _eventLogMonitor;

        private MessageCriteriaEvaluator _messageCriteriaEvaluator;
        private UserPreferencesEvaluator _userPreferencesEvaluator;
        private MessageHistoryEvaluator _messageHistoryEvaluator;
        private MessageScorer _messageScorer;
        private MessageDataProvider _messageDataProvider;
        private MessageProcessingOrchestrator _messageProcessingOrchestrator;
        private OnDemandMessageProcessor _onDemandMessageProcessor;

        /// <summary>
        /// Defaults to six hours, written as the ISO 8601 duration PT6H. Init replaces it with the
        /// result of GetTimeInterval, which reads this default first.
        /// </summary>
        private TimeSpan _messageProcessingInterval = XmlConvert.ToTimeSpan("PT6H");
        /// <summary>
        /// True until the first pass has run, so the timer loop waits 60 seconds and processes once
        /// before it enters its interval loop.
        /// </summary>
        private bool _shouldWaitForAMinute = true;
        /// <summary>
        /// Serialises ProcessMessages so that two passes never run at once.
        /// </summary>
        private readonly object _lockProcessMessages = new object();
        /// <summary>
        /// Command names. OnNotificationInternal matches incoming commands against these ignoring
        /// case.
        /// </summary>
        private const string ShowMessage = "showmessage";
        private const string ReceiveConfigUpdate = "receive-deviceconfig";
        private const string ReceivePackageInstallStatus = "Receive-PackageInstallStatus";
        private const string NetworkUdcStatusUpdate = "networkUDCStatusUpdate";
        private const string HideMessage = "HideMessage";
        /// <summary>
        /// Static and volatile because the session-switch handler writes it on a system-events
        /// thread while the processing code reads it without a lock.
        /// </summary>
        private static volatile bool isScreenLocked;
        /// <summary>
        /// Set by OnPowerModeChanged. Together with _shouldFetchNewMessages it drives the
        /// digest-expiry recheck in TriggerProcessRulesForMessages and the re-run loop in
        /// ProcessMessages.
        /// </summary>
        private bool _wasResumed;
        /// <summary>
        /// Set only when a digest download after a resume reports expiry. It tells ProcessMessages
        /// to read the new digest and process again.
        /// </summary>
        private bool _shouldFetchNewMessages;
        /// <summary>
        /// Cancelled by Stop, which ends both the timer loop and the re-run loop in
        /// ProcessMessages.
        /// </summary>
        private readonly CancellationTokenSource _cancellationTokenSource;

        // Initialization management for pending requests
        private readonly object _initLock = new object();
        /// <summary>
        /// Volatile so OnNotificationInternal can read it without taking _initLock. Init writes it
        /// only while holding _initLock.
        /// </summary>
        private volatile bool _isInitialized = false;
        /// <summary>
        /// Holds show requests received before Init finishes. QueueShowMessageRequest fills it and
        /// ProcessQueuedRequests empties it, both under _queueLock.
        /// </summary>
        private readonly Queue<PendingShowMessageRequest> _pendingRequests = new Queue<PendingShowMessageRequest>();
        private readonly object _queueLock = new object();
        /// <summary>
        /// The longest time a caller of a pre-init showmessage blocks before it receives a
        /// not_initialized reply.
        /// </summary>
        private const int InitTimeoutSeconds = 15;
        /// <summary>
        /// Init sets it once, and callers in QueueShowMessageRequest wait on it.
        /// </summary>
        private readonly ManualResetEventSlim _initCompletedEvent = new ManualResetEventSlim(false);
        /// <summary>
        /// Captured in Init. Queued show requests are posted to it so they run on that thread.
        /// </summary>
        private SynchronizationContext _uiContext;
        private GMAHistoryManager _gmaHistoryManager;

        /// <summary>
        /// Builds the host invoker first because everything after it logs or reads through it. If
        /// anything throws, the exception is logged and the remaining readonly fields stay null.
        /// </summary>
        public MessagingPlugin(object pluginHost)
        {
            try
            {
                this._pluginHost = new PluginHostInvokerV1(pluginHost);
                // Registers the invoker globally so static helpers such as
                // PluginHostSingleton.LogDebug and Send reach the same host.
                PluginHostSingleton.SetInstance(_pluginHost);
                DpiUtility.SetPerMonitorV2Awareness(this._pluginHost);
                _cancellationTokenSource = new CancellationTokenSource();
                _digestManager = new DigestManager(_pluginHost);
                _warrantyChecker = new WarrantyChecker.WarrantyChecker();
                _smartMessageHelper = new global::PluginUtilities.SmartMessageUtility(_pluginHost);
            }
            catch (Exception ex)
            {
                // _pluginHost is still null here when the invoker itself failed to build, hence
                // the null-conditional call.
                _pluginHost?.LogMessage(LogSeverity.Error, "Exception occurred: " + ex.Message);
            }
        }

        /// <summary>
        /// Steps run in a fixed order: the monitor and interval, then the digest manager and
        /// components, then the boot-session check and the loop, and only then the initialized
        /// flag. An exception anywhere is logged and skips all remaining steps, including setting
        /// the flag.
        /// </summary>
        public void Init()
        {
            try
            {
                // Capture the UI SynchronizationContext during initialization
                _uiContext = SynchronizationContext.Current;
                _pluginHost.LogMessage(LogSeverity.Debug, "Captured UI SynchronizationContext: " + (_uiContext != null ? "Available" : "Null"));

                // Timeout in milliseconds, handed to EventLogMonitor along with OnPowerModeChanged
                // as its callback.
                int timeoutInMs = 5000;

                _eventLogMonitor = new global::PluginUtilities.EventLogMonitor(_pluginHost, OnPowerModeChanged, timeoutInMs);
                _eventLogMonitor.Init();

                _gmaHistoryManager = new GMAHistoryManager();
                // Called before the field is overwritten, so GetTimeInterval falls back to the
                // six-hour default. A custom setting of 30 minutes gives 1,800,000 ms.
                long timeIntervalInMs = GetTimeInterval();
                _messageProcessingInterval = TimeSpan.FromMilliseconds(timeIntervalInMs);
                PluginHostSingleton.LogDebug($"Message Processing interval: {_messageProcessingInterval}", nameof(Init));
                // Published to the shared Constants so other components use the same interval.
                Constants.MessageProcessingInterval = _messageProcessingInterval;

                _digestManager.Init();

                // Subscribed here and removed in Stop. The current lock state is read right after,
                // so a session that is already locked at startup is honoured.
                SystemEvents.SessionSwitch += SystemEvents_SessionSwitch;
                isScreenLocked = Utils.Utils.IsSessionLocked();
                PluginHostSingleton.LogDebug("Session Locked state " + isScreenLocked, nameof(Init));

                // Initialize SmartMessagingRewrite components
                InitializeSmartMessagingComponents();

                // Runs before the loop starts, so timeout statuses from the previous boot are
                // logged before any new pass.
                CheckPreviousSessionMsgProcessStates();

                // Runs the loop on the thread pool so that Init returns without waiting for it.
                Task.Run(() => StartTimerForProcessMessages(_cancellationTokenSource.Token));

                // Mark initialization as complete and signal waiting threads
                lock (_initLock)
                {
                    // The flag is set and the event signalled under _initLock. This makes a late
                    // showmessage either see _isInitialized and run inline, or queue and be picked
                    // up by the drain started just below (or, queued after it, by its own).
                    _isInitialized = true;
                    _initCompletedEvent.Set(); // Signal all waiting threads

                    // Process any queued requests now that we're initialized
                    _ = Task.Run(ProcessQueuedRequests);
                }
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogError("Failed to init messaging plugin, exception: " + ex.Message, nameof(Init));
            }
        }

        /// <summary>
        /// Initialize SmartMessagingRewrite components
        /// </summary>
        private void InitializeSmartMessagingComponents()
        {
            // Empty strings are the fallback when the UDC status reply cannot be parsed, and the
            // notifications below are then built with them.
            string apiBaseUri = string.Empty;
            string version = string.Empty;
            string deviceId = string.Empty;
            try
            {
                // Asks the host for UDC status. The reply is JSON whose
                // cppCliMessage.response.data holds a further JSON string containing apiBaseUri,
                // version and deviceId.
                var msg = PluginHostSingleton.Send("Get-UdcStatus", "");
                // A parsing failure is logged and setup continues with the empty values, so a bad
                // status reply does not stop the rest of the setup.
                try
                {
                    var response = JsonConvert.DeserializeObject<Result>(msg);
                    var json = JObject.Parse(response.cppCliMessage.response.data);
                    apiBaseUri = json["apiBaseUri"]?.ToString() ?? string.Empty;
                    version = json["version"]?.ToString() ?? string.Empty;
                    deviceId = json["deviceId"]?.ToString() ?? string.Empty;
                }
                catch (Exception ex)
                {
                    PluginHostSingleton.LogError("exception thrown while parsing  : " + ex.Message, nameof(InitializeSmartMessagingComponents));
                }

                // The same config policy string feeds both the telemetry parameters and the app
                // settings.
                string configPolicy = ConfigUtility.GetParsedConfigPolicy(_pluginHost);
                var telemetryUtils = new Evritra.MessagingPlugin.Telemetry.TelemetryUtils();
                telemetryUtils.UpdateTelemetryParams(configPolicy);

                // This first call comes before the provider below is constructed, and the settings
                // it returns are handed to that constructor.
                var appSetting = UpdateAppSettings(configPolicy);
                // The instance is not kept in a field. Later code in this class reaches the
                // provider only through UtilityProvider.Instance.
                new UtilityProvider(telemetryUtils, this._digestManager, appSetting);

                PluginHostSingleton.LogDebug("Initializing SmartMessagingRewrite components...", nameof(InitializeSmartMessagingComponents));

                _messageDataProvider = new MessageDataProvider();
                // A failed database initialisation is only logged, and the remaining components
                // are still built.
                if (!_messageDataProvider.Initialize())
                {
                    PluginHostSingleton.LogError("Failed to initialize MessageDataProvider database", nameof(InitializeSmartMessagingComponents));
                }

                _messageCriteriaEvaluator = new MessageCriteriaEvaluator();
                _userPreferencesEvaluator = new UserPreferencesEvaluator();
                _messageHistoryEvaluator = new MessageHistoryEvaluator();
                _messageScorer = new MessageScorer();

                // The scheduled path's toast and popup share one LcpResponse with the orchestrator
                // and receive null for the user-action response and event.
                LcpResponse lcpResponse = new LcpResponse();
                ToastMessageNotification toastMessageNotification = new ToastMessageNotification(version, deviceId, null, null, apiBaseUri, lcpResponse);
                PopupMessageNotification popupMessageNotification = new PopupMessageNotification(null, lcpResponse, null);
                _messageProcessingOrchestrator = MessageProcessingOrchestrator.GetBuilder()
                    .AttachDataProvider(_messageDataProvider)
                    .AttachMessageScorer(this._messageScorer)
                    .AttachTelemetryUtils(telemetryUtils)
                    .AddEvaluator(_messageCriteriaEvaluator)
                    .AddEvaluator(_userPreferencesEvaluator)
                    .AddEvaluator(_messageHistoryEvaluator)
                    .AttachLcpResponse(lcpResponse)
                    .AttachMessage(toastMessageNotification, popupMessageNotification)
                    .AttachPhases()
                    .BuildOrchestratorObject();

                // The on-demand path gets its own LcpResponse, user-action response and event,
                // shared by its toast, popup and processor, so its results stay separate from the
                // scheduled path's.
                LcpResponse onDemandLcpResponse = new LcpResponse();
                UserActionResponse onDemandUserActionResponse = new UserActionResponse();
                ManualResetEvent userActionEvent = new ManualResetEvent(false);
                var onDemandToast = new ToastMessageNotification(version, deviceId, onDemandUserActionResponse, userActionEvent, apiBaseUri, onDemandLcpResponse);
                var onDemandPopup = new PopupMessageNotification(userActionEvent, onDemandLcpResponse, onDemandUserActionResponse);
                // The evaluator instances are shared with the orchestrator, but the on-demand list
                // holds only the criteria and user-preference evaluators, not the history
                // evaluator.
                _onDemandMessageProcessor = new OnDemandMessageProcessor(this._digestManager, new List<IMessageEvaluator> { _messageCriteriaEvaluator, _userPreferencesEvaluator }, onDemandLcpResponse, onDemandUserActionResponse, userActionEvent, onDemandToast, onDemandPopup);

                PluginHostSingleton.LogDebug("SmartMessagingRewrite components initialized successfully", nameof(InitializeSmartMessagingComponents));
            }
            catch (Exception ex)
            {
                // A failure here leaves the fields assigned after the failing step null.
                // TriggerProcessRulesForMessages and OnPowerModeChanged check the orchestrator for
                // null.
                PluginHostSingleton.LogError("Failed to initialize SmartMessagingRewrite components: " + ex.Message, nameof(InitializeSmartMessagingComponents));
            }
        }

        /// <summary>
        /// Reads the settings stored under this plugin's GUID and logs each category's display
        /// policy and the global OOBE values. It then pushes the settings to the provider when one
        /// exists and returns them. The result may be null, so callers use null-conditional access.
        /// </summary>
        public AppSetting UpdateAppSettings(string configPolicy = null)
        {
            PluginHostSingleton.LogDebug("entered", nameof(UpdateAppSettings));
            AppSetting appSetting = ConfigUtility.GetAppSettingsFromConfig(MessagePluginGuid, this._pluginHost, configPolicy);

            var messageCategorySettings = appSetting?.Settings?.General?.DisplayPolicy?.Promotional;
            PluginHostSingleton.LogDebug($"for messageDigest.Category:{MessageCategory.promotional} windowPeriod:{messageCategorySettings?.windowPeriod} windowMaxDisplayCount:{messageCategorySettings?.windowMaxDisplayCount} spacing:{messageCategorySettings?.spacing} oobeDelay:{messageCategorySettings?.oobeDelay} disable:{messageCategorySettings?.disable}", nameof(UpdateAppSettings));

            messageCategorySettings = appSetting?.Settings?.General?.DisplayPolicy?.Functional;
            PluginHostSingleton.LogDebug($"for messageDigest.Category:{MessageCategory.functional} windowPeriod:{messageCategorySettings?.windowPeriod} windowMaxDisplayCount:{messageCategorySettings?.windowMaxDisplayCount} spacing:{messageCategorySettings?.spacing} oobeDelay:{messageCategorySettings?.oobeDelay} disable:{messageCategorySettings?.disable}", nameof(UpdateAppSettings));

            messageCategorySettings = appSetting?.Settings?.General?.DisplayPolicy?.Informational;
            PluginHostSingleton.LogDebug($"for messageDigest.Category:{MessageCategory.informational} windowPeriod:{messageCategorySettings?.windowPeriod} windowMaxDisplayCount:{messageCategorySettings?.windowMaxDisplayCount} spacing:{messageCategorySettings?.spacing} oobeDelay:{messageCategorySettings?.oobeDelay} disable:{messageCategorySettings?.disable}", nameof(UpdateAppSettings));

            var messageGlobalSettings = appSetting?.Settings?.General?.DisplayPolicy?.Global;
            PluginHostSingleton.LogDebug($"Global OOBE settings: oobeObservationPeriod:{messageGlobalSettings?.oobeObservationPeriod} oobeWindowMaxDisplayCount:{messageGlobalSettings?.oobeWindowMaxDisplayCount} oobeWindowSpacing:{messageGlobalSettings?.oobeWindowSpacing}", nameof(UpdateAppSettings));

            UtilityProvider.Instance?.UpdateAppSettings(appSetting);
            return appSetting;
        }

        /// <summary>
        /// When SystemUtils reports a new boot session, logs a timeout status for messages left
        /// incomplete before the last boot time, then records that boot time with
        /// WriteNewBootSessionTime.
        /// </summary>
        private void CheckPreviousSessionMsgProcessStates()
        {
            if (SystemUtils.IsNewBootSession())
            {
                DateTime lastBootTime = SystemUtils.GetLastBootTime();
                PluginHostSingleton.LogDebug($"last boot time (UTC): {lastBootTime:yyyy-MM-dd HH:mm:ss}", nameof(CheckPreviousSessionMsgProcessStates));
                ProcessInCompleteMessagesFrom(lastBootTime);
                // Written after the timeout logging, so if that logging throws, the boot time is
                // not recorded.
                SystemUtils.WriteNewBootSessionTime(lastBootTime);
            }
        }

        private void ProcessInCompleteMessagesFrom(DateTime lastBootTime)
        {
            MessageHistoryUtils.LogTimeOutStatusForInCompleteMessages(lastBootTime, new EventDataLoggingProvider());
        }

        /// <summary>
        /// Switch reasons other than lock and unlock leave the flag unchanged.
        /// </summary>
        private void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            if (e.Reason == SessionSwitchReason.SessionLock)
            {
                isScreenLocked = true;
                PluginHostSingleton.LogMessage(LogSeverity.Debug, "SystemEvents_SessionSwitch: Screen locked");
            }
            else if (e.Reason == SessionSwitchReason.SessionUnlock)
            {
                isScreenLocked = false;
                PluginHostSingleton.LogMessage(LogSeverity.Debug, "SystemEvents_SessionSwitch: Screen unlocked");
            }
        }

        private void OnPowerModeChanged()
        {
            // ProcessMessages and TriggerProcessRulesForMessages read this flag. They re-download
            // the digest and, if it expired, run another pass.
            _wasResumed = true;
            // Called from the event-log monitor on a power-mode change. It stops the current
            // orchestrator pass so ProcessMessages can re-check the digest.
            // _messageProcessingOrchestrator is null before components are built or if their
            // setup failed; there is then no pass to stop.
            _messageProcessingOrchestrator?.Interrupt();
        }

        /// <summary>
        /// One scheduled pass. It refreshes custom and app settings and downloads the digest when
        /// the device is registered and a v2 digest URL is set. It then runs the warranty check,
        /// hands the sorted messages to the orchestrator, and repeats while a resume leaves a newly
        /// expired digest.
        /// </summary>
        private void ProcessMessages()
        {
            PluginHostSingleton.LogMessage(LogSeverity.Debug, "ProcessMessages triggered at " + DateTime.Now);
            // Checked before taking the lock, so a locked session skips the pass without waiting
            // for one that is running.
            if (isScreenLocked)
            {
                PluginHostSingleton.LogMessage(LogSeverity.Debug, "Workstation is locked, skipping message processing.");
                return;
            }

            lock (_lockProcessMessages)
            {
                try
                {
                    CustomSettings.Instance.ReadAllCustomSettings();
                    UtilityProvider.Instance?.Get<CustomTags>()?.ProcessCustomTags();
                    var messages = new List<Message>();

                    // Settings are reread on every pass so config changes apply without restarting
                    // the loop.
                    var appSetting = UpdateAppSettings();
                    // Digest handling needs a non-blank digestUrlv2. Without it, the cached digest
                    // and etag are removed in the else branch.
                    var canCheckForDigest = !string.IsNullOrWhiteSpace(appSetting?.Settings?.General?.Digest?.digestUrlv2);

                    if (_smartMessageHelper.IsDeviceRegistered() & canCheckForDigest)
                    {
                        PluginHostSingleton.LogDebug("Trying to copy the GMA Files", nameof(ProcessMessages));

                        _gmaHistoryManager.CopyGMAFiles();

                        if (appSetting.Settings?.General?.Digest != null && _digestManager != null)
                        {
                            // If resume from sleep, check message expiration
                            if (_wasResumed)
                            {
                                // The resume flag is cleared here because the download just below
                                // already rechecks expiry for this pass.
                                PluginHostSingleton.LogMessage(LogSeverity.Info, "System went to sleep/hibernate mode during 6 hr loop. checking digest expiry...");
                                _wasResumed = false;
                            }

                            TelemetryUtils telemetryUtils = UtilityProvider.Instance.Get<TelemetryUtils>();
                            // Returns whether the digest had expired. On this path the value is
                            // only logged.
                            bool isDigestExpired = this._digestManager.HandleDownloadOfDigest(appSetting.Settings.General.Digest, telemetryUtils);
                            PluginHostSingleton.LogMessage(LogSeverity.Info, "isDigestExpired " + isDigestExpired);
                        }

                        if (this._digestManager != null)
                        {
                            // Messages are read from the downloaded digest whether or not the
                            // download above ran.
                            messages = this._digestManager.GetMessagesFromDownloadedDigest();
                        }
                        else
                        {
                            PluginHostSingleton.LogMessage(LogSeverity.Error, " _digestManager is null ");
                        }
                        // Sorted by Message's own comparison before processing.
                        messages?.Sort();
                    }
                    else
                    {
                        // reset etag, 
                        _smartMessageHelper.DeleteDigestAndEtagCommand("");
                        PluginHostSingleton.LogMessage(LogSeverity.Debug, "device not registered or digest v2 url empty, deleting etag and cached digest ");
                    }

                    // The warranty check runs on every pass that has an eServices API key
                    // configured, regardless of registration or digest state. It needs CustomTags
                    // for the days since OOBE.
                    if (!string.IsNullOrEmpty(appSetting?.Settings?.General?.eServicesApiKey))
                    {
                        CustomTags customTags = UtilityProvider.Instance?.Get<CustomTags>();
                        if (customTags != null)
                        {
                            _warrantyChecker.ProcessWarrantyChecker(customTags.GetDaysSinceOobe(),
                            (string)appSetting.Settings.General.eServicesApiKey);
                        }
                    }
                    else
                    {
                        PluginHostSingleton.LogDebug("Valid eServicesApiKey not found, skipping ProcessWarrantyChecker", nameof(ProcessMessages));
                    }

                    // Called even when messages is empty. TriggerProcessRulesForMessages then
                    // returns early and skips its resume check.
                    TriggerProcessRulesForMessages(messages);

                    // If system was put to sleep before the message processing, then re-trigger the process again with new messages only.
                    while (_wasResumed && _shouldFetchNewMessages)
                    {
                        // Checked on each iteration so Stop can end the loop.
                        if (_cancellationTokenSource.Token.IsCancellationRequested)
                        {
                            PluginHostSingleton.LogMessage(LogSeverity.Debug, "Service stop signalled, exiting loop.");
                            break;
                        }

                        messages = _digestManager?.GetMessagesFromDownloadedDigest();
                        messages?.Sort();
                        // Both flags are cleared before the rerun, so only a new resume during
                        // that rerun can set them again and repeat the loop.
                        _wasResumed = false;
                        _shouldFetchNewMessages = false;
                        TriggerProcessRulesForMessages(messages);
                    }
                }
                catch (Exception ex)
                {
                    PluginHostSingleton.LogMessage(LogSeverity.Error, "Exception during ProcessMessages " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Runs the orchestrator on a non-empty list while the session is unlocked. If a resume
        /// happened meanwhile, it then re-downloads the digest. An expired digest sets
        /// _shouldFetchNewMessages so the caller's loop processes again; otherwise both flags are
        /// cleared.
        /// </summary>
        private void TriggerProcessRulesForMessages(List<Message> messages)
        {
            if (messages == null || messages.Count == 0)
            {
                PluginHostSingleton.LogDebug("No messages to process", nameof(TriggerProcessRulesForMessages));
                return;
            }

            if (isScreenLocked)
            {
                PluginHostSingleton.LogMessage(LogSeverity.Debug, "Workstation is locked, skipping message processing");
                return;
            }

            try
            {
                // Use the new discrete message processing phases
                if (_messageProcessingOrchestrator != null)
                {
                    PluginHostSingleton.LogDebug("Using MessageProcessingOrchestrator for queue-based message processing", nameof(TriggerProcessRulesForMessages));
                    _messageProcessingOrchestrator.ProcessMessages(messages, true);
                }
                else
                {
                    PluginHostSingleton.LogError("MessageProcessingOrchestrator is null, cannot process messages", nameof(TriggerProcessRulesForMessages));
                }
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogError("Error in queue-based message processing: " + ex.Message, nameof(TriggerProcessRulesForMessages));
            }

            // If resume from sleep, check message expiration
            if (_wasResumed)
            {
                PluginHostSingleton.LogMessage(LogSeverity.Info, "System went to sleep/hibernate mode. Checking digest expiry...");
                TelemetryUtils telemetryUtils = UtilityProvider.Instance.Get<TelemetryUtils>();
                // The settings are taken from the provider rather than reread from config.
                AppSetting appSetting = UtilityProvider.Instance.Get<AppSetting>();

                bool isDigestExpired = this._digestManager.HandleDownloadOfDigest(appSetting.Settings.General.Digest, telemetryUtils);
                PluginHostSingleton.LogMessage(LogSeverity.Info, "isDigestExpired " + isDigestExpired);

                // For example, if the system resumes during processing and the digest expired,
                // _shouldFetchNewMessages becomes true while _wasResumed stays true, so the while
                // loop in ProcessMessages runs once more.
                if (isDigestExpired)
                {
                    _shouldFetchNewMessages = true;
                }
                else
                {
                    _wasResumed = false;
                    _shouldFetchNewMessages = false;
                }
            }
        }

        /// <summary>
        /// The first wait uses the token's wait handle. WaitOne returns true only if cancellation
        /// is signalled within 60,000 ms, which ends the task; otherwise one pass runs and the
        /// interval loop begins.
        /// </summary>
        private async Task StartTimerForProcessMessages(CancellationToken cancellationToken)
        {
            try
            {
                if (_shouldWaitForAMinute)
                {
                    // Throws at once if Stop has already cancelled, landing in the outer
                    // OperationCanceledException handler.
                    cancellationToken.ThrowIfCancellationRequested();

                    if (cancellationToken.WaitHandle.WaitOne(60000))
                    {
                        return;
                    }

                    _pluginHost.LogMessage(LogSeverity.Debug, "ProcessMessages calling for first time");
                    ProcessMessages();
                    _shouldWaitForAMinute = false;
                }

                _pluginHost.LogMessage(LogSeverity.Debug, "ProcessMessages loop started");
                while (!cancellationToken.IsCancellationRequested)
                {
                    try
                    {
                        // Task.Delay throws a cancellation exception when Stop cancels the token,
                        // and the handler below then returns from the loop.
                        await Task.Delay(_messageProcessingInterval, cancellationToken);
                        ProcessMessages();
                    }
                    catch (OperationCanceledException)
                    {
                        PluginHostSingleton.LogDebug("Process loop stop requested", nameof(StartTimerForProcessMessages));
                        return;
                    }
                    catch (Exception ex)
                    {
                        // Other exceptions are logged, and the loop continues with the next
                        // interval.
                        _pluginHost.LogMessage(LogSeverity.Error, "Exception in message processing loop: " + ex.Message);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                PluginHostSingleton.LogDebug("Process loop stop requested", nameof(StartTimerForProcessMessages));
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogError("Exception in message processing loop timer: " + ex.Message, nameof(StartTimerForProcessMessages));
            }
        }

        /// <summary>
        /// Returns the interval in milliseconds. That is the field's current value (21,600,000 ms,
        /// six hours, when called from Init) unless a custom message_processing_interval in minutes
        /// exists.
        /// </summary>
        private long GetTimeInterval()
        {
            long durationOffsetInMs = (long)(_messageProcessingInterval.TotalMilliseconds);
            if (CustomSettings.Instance.TryGetMessageProcessingInterval(
                out int messageProcessingIntervalMinutes))
            {
                _pluginHost.LogMessage(LogSeverity.Debug, "Custom settings value of message_processing_interval - " + messageProcessingIntervalMinutes);
                // 60L makes the product long, so large minute counts do not overflow int. For
                // example, 1,440 minutes gives 86,400,000 ms.
                durationOffsetInMs = messageProcessingIntervalMinutes * 60L * 1000;
            }

            return durationOffsetInMs;
        }

        public string OnNotification(string command, string data)
        {
            // A null invoker means the constructor failed, and the call returns this text instead
            // of handling the command.
            if (_pluginHost == null)
            {
                return "_pluginHost is null";
            }

            int maxLength = 32;
            // Only the first 32 characters of data are logged, followed by "..." when data is
            // longer.
            string truncated = data.Length <= maxLength ? data : data.Substring(0, maxLength) + "...";
            _pluginHost.LogMessage(LogSeverity.Debug, "Received Command: " + command + " Data: " + truncated);

            // Process OnNotification logic directly without timeout
            return OnNotificationInternal(command, data);
        }

        /// <summary>
        /// Each command name is compared ignoring case in a separate if. Because the names differ,
        /// at most one branch does work, and commands with no result get the empty string as their
        /// reply.
        /// </summary>
        private string OnNotificationInternal(string command, string data)
        {
            string responseString = "";
            if (command.ToLower() == ReceiveConfigUpdate.ToLower())
            {
                _pluginHost.LogMessage(LogSeverity.Debug, "Received new config policy");
                try
                {
                    // The payload's configPolicy goes to telemetry, while the app settings are
                    // reread from config without it.
                    JObject jsonRoot = JObject.Parse(data);
                    var configPolicyToken = jsonRoot["configPolicy"];
                    var configPolicy = configPolicyToken?.Value<string>();

                    var appSetting = UpdateAppSettings();
                    // Deletes the cached digest and etag, passing the digest URL from the freshly
                    // read settings.
                    _smartMessageHelper.DeleteDigestAndEtagCommand(appSetting?.Settings?.General?.Digest?.digestUrlv2);

                    UtilityProvider.Instance.Get<TelemetryUtils>().UpdateTelemetryParams(configPolicy);
                }
                catch (Exception ex)
                {
                    _pluginHost.LogMessage(LogSeverity.Debug, "Exception on parsing config : " + ex.Message);
                }
            }

            if (command.ToLower() == ShowMessage.ToLower())
            {
                _pluginHost.LogMessage(LogSeverity.Debug, "Received Command: " + command + " Data: " + data);
                // Read without a lock. A request that arrives during Init takes the queue path,
                // where the flag is checked again under _initLock.
                if (!_isInitialized)
                {
                    _pluginHost.LogMessage(LogSeverity.Debug, "Plugin not yet initialized, processing in separate thread");
                    return QueueShowMessageRequest(command, data);
                }
                if (_digestManager != null)
                {
                    // A pending OTA trigger whose five-minute wait is over is processed here,
                    // before the message is handled.
                    CheckAndProcessTrigger();
                }
                else
                {
                    PluginHostSingleton.LogError("_digestManager is null ", nameof(OnNotificationInternal));
                }
                // Blocks this call until the on-demand processor's task completes, and returns its
                // string to the host.
                responseString = _onDemandMessageProcessor.ProcessOnDemandMessage(data).GetAwaiter().GetResult();
                PluginHostSingleton.LogDebug("command response: " + responseString, "OnNotificationInternal");
            }

            if (command.ToLower() == NetworkUdcStatusUpdate.ToLower())
            {
	            // Only the text connected, ignoring case, triggers this; other statuses are
	            // ignored.
	            if (data.ToLower() == "connected")
	            {
					// The orchestrator and digest manager are both told of the reconnect, and each
					// call is skipped when its object is null.
					_messageProcessingOrchestrator?.ShowSuppressedToastDueToDeviceOffline();
					_digestManager?.HandleNetworkChange();
				}
            }

            if (command.ToLower() == HideMessage.ToLower())
            {
                _pluginHost.LogMessage(LogSeverity.Debug, "Received Command: " + command + " Data: " + data);
                if (_onDemandMessageProcessor != null)
                {
                    responseString = _onDemandMessageProcessor.ProcessHideMessage(data);
                }
                else
                {
                    _pluginHost.LogMessage(LogSeverity.Error, "_onDemandMessageProcessor is null");
                }
            }

            if (command.ToLower() == ReceivePackageInstallStatus.ToLower())
            {
                try
                {
                    _pluginHost.LogMessage(LogSeverity.Debug, "Received package status");
                    JObject jsonRoot = JObject.Parse(data);
                    var packageId = jsonRoot["packageId"]?.Value<string>();
                    var status = jsonRoot["status"]?.Value<string>();
                    // Both installed and uninstalled, ignoring case, lead to a reload; any other
                    // status is only logged.
                    if (status?.ToLower() == "installed" || status?.ToLower() == "uninstalled")
                    {
                        _pluginHost.LogMessage(LogSeverity.Debug, "Received package installed status, reload digests from repository folder");

                        if (_otaTriggerManager == null)
                        {
                            // On the first such event the trigger is created, the repository is
                            // loaded at once, and the trigger is marked processed.
                            _otaTriggerManager = new OTATriggerManager(DateTime.Now, false);
                            _digestManager?.LoadMessagesFromRepository();
                            _otaTriggerManager.Processed = true;
                            _pluginHost.LogMessage(LogSeverity.Debug, " Created new OTATrigger (unprocessed).");
                        }
                        else if (!_otaTriggerManager.Processed)
                        {
                            // OTA trigger already created but not yet processed, don't refresh time
                            _pluginHost.LogMessage(LogSeverity.Debug, " OTATrigger already pending. No action taken.");
                        }
                        else
                        {
                            // Trigger was processed before, allow refresh for next cycle
                            _otaTriggerManager.RefreshTime = DateTime.Now;
                            _otaTriggerManager.Processed = false;
                            _pluginHost.LogMessage(LogSeverity.Debug, " Refreshed OTATrigger and marked unprocessed.");
                        }
                        // Runs after every branch. After a refresh, it reloads only once five
                        // minutes have passed since RefreshTime.
                        CheckAndProcessTrigger();
                    }
                    _pluginHost.LogMessage(LogSeverity.Debug, "package id : " + packageId + " Status : " + status);
                }
                catch (Exception ex)
                {
                    PluginHostSingleton.LogError("Exception while handling package install command: " + ex.Message,
                        nameof(OnNotificationInternal));
                    // On a parse or handling error, the reply is the empty string.
                    return responseString;
                }

            }

            

            return responseString;
        }

        /// <summary>
        /// Reloads digests from the repository when an unprocessed trigger's RefreshTime is at
        /// least five minutes old. For example, with RefreshTime 10:00, a call at 10:03 logs 2m 0s
        /// left, and a call at 10:05 reloads and marks the trigger processed.
        /// </summary>
        private void CheckAndProcessTrigger()
        {
            if (this._otaTriggerManager != null && !this._otaTriggerManager.Processed)
            {
                var currentTime = DateTime.Now;
                if (currentTime >= this._otaTriggerManager.RefreshTime.AddMinutes(5))
                {
                    // Processing OTA Trigger: Reload plugin digests
                    _pluginHost.LogMessage(LogSeverity.Debug, " Processing OTATrigger: Reloading plugin digests...");
                    // Marked processed before the reload, so a reload that throws still leaves the
                    // trigger processed.
                    this._otaTriggerManager.Processed = true;
                    _digestManager.LoadMessagesFromRepository();

                }
                else
                {
                    var remainingTime = this._otaTriggerManager.RefreshTime.AddMinutes(5) - currentTime;
                    _pluginHost.LogMessage(LogSeverity.Debug, $" Waiting: {remainingTime.Minutes}m {remainingTime.Seconds}s left.");
                }
            }
            else
            {
                // No OTA Trigger to Process or already processed
                _pluginHost.LogMessage(LogSeverity.Debug, " No trigger to process.");
            }
        }

        /// <summary>
        /// Helper method to queue showmessage requests when plugin is not yet initialized
        /// </summary>
        private string QueueShowMessageRequest(string command, string data)
        {
            // Queues the request and blocks the caller until Init signals or 15 seconds pass. It
            // returns the reply that a drain sets on the request's ResponseTask.
            var pendingRequest = new PendingShowMessageRequest(command, data);

            // Holding _initLock keeps Init from setting the flag between the enqueue and the check
            // below, and _queueLock guards the queue against a drain that is running.
            lock (_initLock)
            lock (_queueLock)
            {
                _pendingRequests.Enqueue(pendingRequest);
                _pluginHost.LogMessage(LogSeverity.Debug, $"Queued show message request. Queue size: {_pendingRequests.Count}");
                // Init may have set the flag and drained the queue since the caller's check; the
                // request then needs a drain of its own.
                if (_isInitialized)
                {
                    _ = Task.Run(ProcessQueuedRequests);
                }
            }

            try
            {
                // Returns false on timeout. If Init finished in the meantime, the flag is true and
                // the caller still waits for its result.
                bool initCompleted = _initCompletedEvent.Wait(TimeSpan.FromSeconds(InitTimeoutSeconds));
                if (!initCompleted && !_isInitialized)
                {
                    _pluginHost.LogMessage(LogSeverity.Warning, "Show message request timed out waiting for initialization");
                    // Completing the task marks the request, so a later drain skips it.
                    pendingRequest.ResponseTask.TrySetResult("{\"userAction\": \"not_initialized\"}");
                    return "{\"userAction\": \"not_initialized\"}";
                }
                // Blocks until a drain sets the reply.
                return pendingRequest.ResponseTask.Task.GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                _pluginHost.LogMessage(LogSeverity.Error, "Exception while waiting for queued request: " + ex.Message);
                return "{\"userAction\": \"error\"}";
            }
        }

        /// <summary>
        /// Processes all queued ShowMessage requests after initialization is complete
        /// </summary>
        private async Task ProcessQueuedRequests()
        {
            // Empties the queue under _queueLock and drops requests that are already completed. It
            // then runs each remaining request through OnNotificationInternal, one after another,
            // and completes its ResponseTask to release the blocked caller.
            _pluginHost.LogMessage(LogSeverity.Debug, "Processing queued show message requests");

            var requestsToProcess = new List<PendingShowMessageRequest>();

            lock (_queueLock)
            {
                while (_pendingRequests.Count > 0)
                {
                    var request = _pendingRequests.Dequeue();
                    if (!request.ResponseTask.Task.IsCompleted)
                    {
                        requestsToProcess.Add(request);
                    }
                }
            }

            _pluginHost.LogMessage(LogSeverity.Debug, $"Processing {requestsToProcess.Count} queued requests");

            foreach (var request in requestsToProcess)
            {
                try
                {
                    // Invoke the UI-required method on the main thread
                    if (_uiContext != null)
                    {
                        var completionSource = new TaskCompletionSource<string>();

                        // Post returns at once. The completion source carries the result back, and
                        // awaiting it keeps the requests in order.
                        _uiContext.Post(_ =>
                        {
                            try
                            {
                                // _isInitialized is already true here, so the showmessage branch
                                // handles the request inline instead of queueing it again.
                                var response = OnNotificationInternal(request.Command, request.Data);
                                completionSource.SetResult(response);
                            }
                            catch (Exception ex)
                            {
                                _pluginHost.LogMessage(LogSeverity.Error, "Exception in UI thread processing: " + ex.Message);
                                // An exception still completes the source, so the await below is
                                // released.
                                completionSource.SetResult("{\"userAction\": \"error\"}");
                            }
                        }, null);

                        var response = await completionSource.Task;
                        // TrySetResult is used because a caller that timed out may already have
                        // completed the task.
                        request.ResponseTask.TrySetResult(response);
                    }
                    else
                    {
                        // If no UI context available, process directly (may cause thread issues)
                        var response = OnNotificationInternal(request.Command, request.Data);
                        request.ResponseTask.TrySetResult(response);
                    }
                }
                catch (Exception ex)
                {
                    _pluginHost.LogMessage(LogSeverity.Error, "Exception processing queued request: " + ex.Message);
                    request.ResponseTask.TrySetResult("{\"userAction\": \"error\"}");
                }
            }
        }

        /// <summary>
        /// Disposes the data provider, stops the event-log monitor, unsubscribes from session
        /// events, cancels and disposes the token source, stops the orchestrator and disposes the
        /// init event. Only the first block is wrapped in try/catch.
        /// </summary>
        public void Stop()
        {
            try
            {
                // Cleanup SmartMessagingRewrite components
                if (_messageDataProvider != null)
                {
                    _messageDataProvider.Dispose();
                    _messageDataProvider = null;
                }
                PluginHostSingleton.LogDebug("SmartMessagingRewrite components cleaned up", nameof(Stop));
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogError("Error cleaning up SmartMessagingRewrite components: " + ex.Message, nameof(Stop));
            }

            if (_eventLogMonitor != null)
            {
                _eventLogMonitor.Stop();
                _eventLogMonitor = null;
            }
            SystemEvents.SessionSwitch -= SystemEvents_SessionSwitch;
            _pluginHost.LogMessage(LogSeverity.Debug, "Stop message received by MessagingPlugin");
            // Cancelling ends the timer loop's delay and the resume loop in ProcessMessages.
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource?.Dispose();
            _messageProcessingOrchestrator?.Stop();
            _initCompletedEvent.Dispose();
        }
    }
}
