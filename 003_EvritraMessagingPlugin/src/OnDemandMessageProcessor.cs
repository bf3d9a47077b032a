using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Evritra.MessagingPlugin.Applicability;
using Evritra.MessagingPlugin.Common;
using Evritra.MessagingPlugin.DigestHandler;
using Evritra.MessagingPlugin.Notification;
using Evritra.MessagingPlugin.Providers;
using Evritra.MessagingPlugin.ResponseManagers;
using Evritra.MessagingPlugin.Telemetry;
using Evritra.MessagingPlugin.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PluginUtilities;

namespace Evritra.MessagingPlugin
{
    /// <summary>
    /// Orchestrates OnDemand Show/Hide notification management
    /// hiding complex notification workflow details and provider interactions
    /// </summary>
    public class OnDemandMessageProcessor
    {
        private readonly DigestManager _digestManager;
        private readonly IMessageEvaluator _messageEvaluator;
        private readonly EvaluateParams _evaluateParams;
        private readonly LcpResponse _lcpResponse;
        private readonly UserActionResponse _userActionResponse;
        private readonly ManualResetEvent _toastResponseEvent;
        private readonly INotification _toastNotification;
        private readonly IPopupNotification _popupNotification;
        private readonly ConcurrentDictionary<string, DateTime> _messageDisplayTimes = new ConcurrentDictionary<string, DateTime>();

        /// <summary>
        /// Initializes a new OnDemandMessageProcessor with all necessary dependencies
        /// </summary>
        /// <param name="digestManager">Manager for loading and finding messages from digest</param>
        /// <param name="evaluators">List of message evaluators for eligibility checking</param>
        /// <param name="lcpResponse">LCP response handler for MQTT notifications</param>
        /// <param name="userActionResponse">User action response handler</param>
        /// <param name="toastResponseEvent">Manual reset event for toast response synchronization</param>
        /// <param name="toastNotification">Toast notification service provider</param>
        /// <param name="popupNotification">Popup notification service provider</param>
        public OnDemandMessageProcessor(
            DigestManager digestManager,
            List<IMessageEvaluator> evaluators,
            LcpResponse lcpResponse,
            UserActionResponse userActionResponse,
            ManualResetEvent toastResponseEvent,
            INotification toastNotification,
            IPopupNotification popupNotification)
        {
            _digestManager = digestManager ?? throw new ArgumentNullException(nameof(digestManager));
            _lcpResponse = lcpResponse ?? throw new ArgumentNullException(nameof(lcpResponse));
            _userActionResponse = userActionResponse ?? throw new ArgumentNullException(nameof(userActionResponse));
            _toastResponseEvent = toastResponseEvent ?? throw new ArgumentNullException(nameof(toastResponseEvent));
            _toastNotification = toastNotification ?? throw new ArgumentNullException(nameof(toastNotification));
            _popupNotification = popupNotification ?? throw new ArgumentNullException(nameof(popupNotification));
            // Evaluators are wrapped in a single aggregate; a null or empty list leaves an
            // aggregate with no evaluators, whose result depends on MessageAggregateEvaluator.
            var aggregateEvaluator = new MessageAggregateEvaluator();
            if (evaluators != null)
            {
                foreach (var evaluator in evaluators)
                {
                    aggregateEvaluator.AddEvaluator(evaluator);
                }
            }

            _messageEvaluator = aggregateEvaluator;
            // true marks every evaluation run by this class as on-demand.
            _evaluateParams = new EvaluateParams(true); // OnDemand = true
        }

        /// <summary>
        /// Process on-demand message display request
        /// Orchestrates the complete flow: workflow determination → detail resolution → evaluation → display
        /// </summary>
        /// <param name="requestData">JSON request data containing MessageId and other parameters</param>
        /// <returns>JSON response with user action or error status</returns>
        public async Task<string> ProcessOnDemandMessage(string requestData)
        {
            PluginHostSingleton.LogDebug("Starting on-demand message processing", nameof(ProcessOnDemandMessage));

            try
            {
                // Step 1: Parse and validate request
                if (!ParseRequest(requestData, out var onDemandShowMessageRequest))
                {
                    PluginHostSingleton.LogError("Failed to parse request", nameof(ProcessOnDemandMessage));
                    return BuildErrorResponse("error", "Failed to parse request");
                }

                PluginHostSingleton.LogDebug(
                    $"Parsed request - MessageId: {onDemandShowMessageRequest.MessageId}, PluginId: {onDemandShowMessageRequest.PluginId}, IsMqtt: {onDemandShowMessageRequest.IsMqttNotification}",
                    nameof(ProcessOnDemandMessage));

                // Step 2: Find message from digest
                var message = _digestManager.FindMessage(onDemandShowMessageRequest.MessageId, onDemandShowMessageRequest.PluginId);
                if (message == null)
                {
                    PluginHostSingleton.LogError("Message not found in digest - MessageId: " + onDemandShowMessageRequest.MessageId, nameof(ProcessOnDemandMessage));
                    return HandleMessageNotFound(onDemandShowMessageRequest);
                }

                // Get TelemetryUtils once and reuse
                var telemetryUtils = UtilityProvider.Instance?.Get<TelemetryUtils>();

                // Log telemetry: Received status
                if (telemetryUtils != null)
                {
                    telemetryUtils.CheckAndLogTelemetry(TelemetryUtils.MessageStatusType.Received, message, true, false);
                }

                PluginHostSingleton.LogDebug($"Message found - Id: {message.Id}, Category: {message.Category}", nameof(ProcessOnDemandMessage));


                // Step 3: Process custom tags if available
                ProcessCustomTagsIfAvailable();

                // Step 4: Evaluate message eligibility
                var evaluationResult = EvaluateMessage(message);
                if (!evaluationResult.IsEligible)
                {
                    PluginHostSingleton.LogError(
                        $"Message not eligible - MessageId: {message.Id}, Reason: {evaluationResult.FailureReason}",
                        nameof(ProcessOnDemandMessage));
                    return HandleMessageNotEligible(message, onDemandShowMessageRequest, evaluationResult);
                }

                // Step 5: Log telemetry for eligibility
                if (telemetryUtils != null)
                {
                    telemetryUtils.LogTelemetryForMessage(message, evaluationResult);
                }

                // Step 6: Get visual variant and setup language
                var visualVariant = message.GetVisualVariant();
                // message is passed by ref because the language step may swap in the localized
                // instance; DisplayMessage must use that updated reference.
                if (!SetDisplayLanguageForToast(ref message, visualVariant))
                {
                    PluginHostSingleton.LogDebug("Not showing toast as current language not found", nameof(ProcessOnDemandMessage));
                    if (telemetryUtils != null)
                    {
                        telemetryUtils.SetDisplayResult(TelemetryUtils.DisplayResultType.Error);
                        telemetryUtils.CheckAndLogTelemetry(TelemetryUtils.MessageStatusType.Queued, message, false, true);
                    }
                    // A missing language is reported as not eligible, with the evaluation's
                    // failure reason, which may be empty or null, since evaluation itself passed.
                    return HandleMessageNotEligible(message, onDemandShowMessageRequest, evaluationResult);
                }

                PluginHostSingleton.LogDebug("Message is eligible, proceeding to display", nameof(ProcessOnDemandMessage));

                if (visualVariant != null)
                {
                    PluginHostSingleton.LogDebug(
                        $"Selected Visual Variant: {visualVariant.Id}",
                        nameof(ProcessOnDemandMessage));
                }

                // Step 7: Display the message
                return await DisplayMessage(message, onDemandShowMessageRequest);
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogError("Exception occurred: " + ex.Message, nameof(ProcessOnDemandMessage));
                return BuildErrorResponse("error");
            }
        }

        /// <summary>
        /// Process MessageHide request to close a currently displayed notification.
        /// Orchestrates parsing, message discovery, and hide execution for toast and popup types.
        /// </summary>
        /// <param name="requestData">JSON request data containing message_id <see cref="string"/></param>
        /// <returns>JSON response with hide result (action: closed | cannot be closed | not found)</returns>
        public string ProcessHideMessage(string requestData)
        {
            PluginHostSingleton.LogDebug("Starting hide message processing", nameof(ProcessHideMessage));

            try
            {
                // Step 1: Parse and validate request
                if (!ParseHideRequest(requestData, out var messageId))
                {
                    PluginHostSingleton.LogError("Failed to parse hide request", nameof(ProcessHideMessage));
                    return BuildHideErrorResponse("error", "Failed to parse request");
                }

                PluginHostSingleton.LogDebug($"Parsed request - MessageId to hide: {messageId}", nameof(ProcessHideMessage));

                // Step 2: Find message from digest (to determine type)
                var message = _digestManager.FindMessage(messageId, null);
                if (message == null)
                {
                    PluginHostSingleton.LogDebug($"Message not found in digest, attempting hide anyway - MessageId: {messageId}", nameof(ProcessHideMessage));
                    // The hide is attempted even for IDs that are not in the digest, since a
                    // message may still be on screen after the digest changed. The lookup only
                    // feeds the log line; both branches make the same call.
                    return HideMessageByType(messageId, requestData);
                }

                PluginHostSingleton.LogDebug($"Message found - Id: {message.Id}, Type: {message.GetDialogType()}", nameof(ProcessHideMessage));

                // Step 3: Delegate hide to appropriate handler based on message type
                return HideMessageByType(messageId, requestData);
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogError("Exception occurred: " + ex.Message, nameof(ProcessHideMessage));
                return BuildHideErrorResponse("error", "Exception during hide processing");
            }
        }

        #region Private Helper Methods - Parsing
        /// <summary>
        /// Parses the raw JSON request into structured OnDemandShowMessageRequest
        /// </summary>
        /// <param name="request">Raw JSON request string</param>
        /// <param name="onDemandShowMessageRequest">Output parameter containing parsed request data</param>
        /// <returns>True if parsing successful, false otherwise</returns>
        private bool ParseRequest(string request, out OnDemandShowMessageRequest onDemandShowMessageRequest)
        {
            PluginHostSingleton.LogDebug("Parsing message request", nameof(ParseRequest));
            onDemandShowMessageRequest = new OnDemandShowMessageRequest();

            try
            {
                if (string.IsNullOrWhiteSpace(request))
                {
                    PluginHostSingleton.LogError("Request data is null or empty", nameof(ParseRequest));
                    return false;
                }

                var jObject = JObject.Parse(request);
                // The plugin ID is taken from "requestId" and, if that is missing or empty, from
                // "request_id" below. Either spelling is accepted.
                onDemandShowMessageRequest.PluginId = (string)jObject["requestId"];

                // Parse isMqttNotification (JToken instead of JValue)
                var isMqttToken = jObject["isMqttNotification"];
                string isMqttNotification = (string)isMqttToken;

                // Parse async flag - check both "async" and "isAsync" for compatibility
                var asyncToken = jObject["async"];
                string isAsyncRequest = (string)asyncToken;
                // Fallback to isAsync if async not found
                if (string.IsNullOrEmpty(isAsyncRequest))
                {
                    asyncToken = jObject["isAsync"];
                    isAsyncRequest = (string)asyncToken;
                }
                if (string.IsNullOrEmpty(onDemandShowMessageRequest.PluginId))
                {
                    onDemandShowMessageRequest.PluginId = (string)jObject["request_id"];
                }
                // MessageId is read by MessageDigestReader from the raw text, not from jObject, so
                // its key names are whatever that reader expects.
                onDemandShowMessageRequest.MessageId = MessageDigestReader.GetMessageId(request);

                // Set IsMqttNotification
                if (string.IsNullOrEmpty(isMqttNotification) ||
                    isMqttNotification?.Trim()?.ToLower() != "true")
                {
                    onDemandShowMessageRequest.IsMqttNotification = false;
                }
                else
                {
                    onDemandShowMessageRequest.IsMqttNotification = true;
                }

                // Set IsAsyncRequest - ONLY true if async/isAsync flag is explicitly "true"
                if (!string.IsNullOrEmpty(isAsyncRequest) && isAsyncRequest.Trim().ToLower() == "true")
                {
                    onDemandShowMessageRequest.IsAsyncRequest = true;
                }
                else
                {
                    onDemandShowMessageRequest.IsAsyncRequest = false;
                }

                onDemandShowMessageRequest.RawPayload = request;
                PluginHostSingleton.LogDebug(
                    "Parsed request: " + onDemandShowMessageRequest.ToString(),
                    nameof(ParseRequest));

                PluginHostSingleton.LogDebug("Message parsing complete", nameof(ParseRequest));
                return true;
            }
            catch (JsonException jsonEx)
            {
                PluginHostSingleton.LogError("JSON parsing failed: " + jsonEx.Message, nameof(ParseRequest));
                return false;
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogError("Exception occurred: " + ex.Message, nameof(ParseRequest));
                return false;
            }
        }

        /// <summary>
        /// Parses the MessageHide request to extract the message ID
        /// </summary>
        /// <param name="request">Raw JSON request string</param>
        /// <param name="messageId">Output parameter containing the message ID to hide</param>
        /// <returns>True if parsing successful, false otherwise</returns>
        private bool ParseHideRequest(string request, out string messageId)
        {
            messageId = string.Empty;

            try
            {
                if (string.IsNullOrWhiteSpace(request))
                {
                    PluginHostSingleton.LogError("Request data is null or empty", nameof(ParseHideRequest));
                    return false;
                }

                var jObject = JObject.Parse(request);
                messageId = (string)jObject["message_id"];

                if (string.IsNullOrEmpty(messageId))
                {
                    PluginHostSingleton.LogError("message_id is missing from request", nameof(ParseHideRequest));
                    return false;
                }
                return true;
            }
            catch (JsonException jsonEx)
            {
                PluginHostSingleton.LogError("JSON parsing failed: " + jsonEx.Message, nameof(ParseHideRequest));
                return false;
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogError("Exception occurred: " + ex.Message, nameof(ParseHideRequest));
                return false;
            }
        }

        /// <summary>
        /// Processes custom tags from the UtilityProvider if available
        /// </summary>
        private void ProcessCustomTagsIfAvailable()
        {
            try
            {
                var customTags = UtilityProvider.Instance?.Get<CustomTags>();
                if (customTags != null)
                {
                    customTags.ProcessCustomTags();
                }
                PluginHostSingleton.LogDebug("Custom tags processed", nameof(ProcessCustomTagsIfAvailable));
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogError("Exception processing custom tags: " + ex.Message, nameof(ProcessCustomTagsIfAvailable));
            }
        }
        #endregion

        #region Private Helper Methods - Evaluation

        /// <summary>
        /// Evaluates whether a message is eligible to be displayed based on configured evaluators
        /// </summary>
        /// <param name="message">Message to evaluate</param>
        /// <returns>MessageEvaluationResult containing eligibility status and details</returns>
        private MessageEvaluationResult EvaluateMessage(Message message)
        {
            try
            {
                // Null or a thrown evaluator both yield not-eligible with StatusType None, so the
                // caller never gets a null result.
                if (message == null)
                {
                    return new MessageEvaluationResult(false)
                    {
                        StatusType = TelemetryUtils.MessageStatusType.None
                    };
                }

                PluginHostSingleton.LogDebug(
                    $"Evaluating message {message.Id} with onDemand=true",
                    nameof(EvaluateMessage));

                var result = _messageEvaluator.EvaluateMessage(message, _evaluateParams);

                PluginHostSingleton.LogDebug(
                    $"Result - IsEligible: {result.IsEligible}, Reason: {result.FailureReason ?? "N/A"}",
                    nameof(EvaluateMessage));

                return result;
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogError("Exception during evaluation: " + ex.Message, nameof(EvaluateMessage));
                return new MessageEvaluationResult(false)
                {
                    StatusType = TelemetryUtils.MessageStatusType.None
                };
            }
        }

        /// <summary>
        /// Sets the display language for toast notifications based on variable substitution requirements
        /// </summary>
        /// <param name="messageDigest">Message digest to populate with selected language content</param>
        /// <param name="visualVariant">Visual variant containing content templates</param>
        /// <returns>True if language is available, false otherwise</returns>
        private bool SetDisplayLanguageForToast(ref Message messageDigest, VisualVariant visualVariant)
        {
            if (visualVariant == null)
            {
                PluginHostSingleton.LogError(
                    "called with null visualVariant.",
                    nameof(SetDisplayLanguageForToast));
                return false;
            }

            // Language resolution is needed only when the title or toast XML holds a "${"
            // placeholder. Without one the content is shown as it is and the method returns true
            // whatever the current culture is.
            if ((visualVariant.Title?.Contains("${") ?? false) ||
                (visualVariant.WindowsToastXml?.Contains("${") ?? false))
            {
                string currentLanguageCulture = Utils.Utils.GetCurrentLanguageCulture();
                PluginHostSingleton.LogDebug(
                    "CurrentLanguageCulture :" + currentLanguageCulture,
                    nameof(SetDisplayLanguageForToast));

                bool result = false;
                try
                {
                    // May replace messageDigest through ref with localized content. A false result
                    // or an exception means no content exists for the current culture, and the
                    // caller treats the message as not eligible.
                    result = MessageDigestReader.GetUserLanguageToast(currentLanguageCulture, ref messageDigest, visualVariant);
                }
                catch (Exception ex)
                {
                    PluginHostSingleton.LogError(
                        "Exception in GetUserLanguageToast: " + ex.Message,
                        nameof(SetDisplayLanguageForToast));
                    return false;
                }

                PluginHostSingleton.LogDebug(
                    $"result for culture {currentLanguageCulture}: {result}",
                    nameof(SetDisplayLanguageForToast));
                return result;
            }

            PluginHostSingleton.LogDebug(
                "No variable substitution needed. Returning true.",
                nameof(SetDisplayLanguageForToast));
            return true;
        }

        #endregion
        #region Private Helper Methods - Display

        /// <summary>
        /// Displays the message as either toast or popup based on configuration and request type
        /// Handles async/sync distinction and error conditions
        /// </summary>
        /// <param name="message">Message to display</param>
        /// <param name="request">Original request containing metadata</param>
        /// <returns>JSON response with user action status</returns>
        private async Task<string> DisplayMessage(
            Message message,
            OnDemandShowMessageRequest request)
        {
            try
            {
                PluginHostSingleton.LogDebug(
                    $"Determining display type for message {message.Id}",
                    nameof(DisplayMessage));

                MessageType dialogType = message.GetDialogType();
                PluginHostSingleton.LogDebug(
                    $"DialogType: {dialogType}, IsAsync: {request.IsAsyncRequest}",
                    nameof(DisplayMessage));

                // Unknown dialog type - return error
                if (dialogType == MessageType.Unknown)
                {
                    PluginHostSingleton.LogError(
                        $"Unknown dialog type for message {message.Id}",
                        nameof(DisplayMessage));
                    // The event is Set here even though it has not been reset, so any earlier
                    // waiter is released with the error answer.
                    _userActionResponse.SetUserAction(message.Id.ToString(), "error");
                    SetToastActionResponseEvent();
                    return BuildErrorResponse("error");
                }

                // Handle async popup requests - return immediately without waiting
                if (request.IsAsyncRequest && dialogType == MessageType.Popup)
                {
                    return HandleAsyncPopup(message, request);
                }

                // Handle sync display with TooManyRequests check
                return await HandleSyncDisplay(message, request, dialogType);
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogError("Exception occurred: " + ex.Message, nameof(DisplayMessage));
                _userActionResponse.SetUserAction(message.Id.ToString(), "error");
                SetToastActionResponseEvent();
                return BuildErrorResponse("error");
            }
        }

        /// <summary>
        /// Handles async popup display - fires message in background and returns immediately
        /// </summary>
        private string HandleAsyncPopup(
            Message message,
            OnDemandShowMessageRequest request)
        {
            try
            {
                string messageIdStr = message.Id.ToString();

                // Reserve the popup display slot BEFORE returning, so concurrent requests
                // that arrive during the async fire-and-forget window are rejected (TooManyRequests).
                PluginHostSingleton.LogDebug(
                    "Reserving popup display slot before async show",
                    nameof(HandleAsyncPopup));
                // The slot is taken here on the request thread, before the background task starts.
                // A second async or sync popup request that arrives while the first is still
                // starting therefore sees the slot as taken and gets tooManyRequests instead of
                // racing it.
                if (_popupNotification.TryAcquireShowSlot(messageIdStr))
                {
                    PluginHostSingleton.LogDebug(
                        "Popup slot acquired, starting async display",
                        nameof(HandleAsyncPopup));
                    // Fire-and-forget: the task is not awaited and its result is dropped.
                    // ShowMessage catches its own exceptions and releases the popup slot on
                    // failure, so a failed show neither goes unobserved nor keeps the slot held.
                    Task.Run(() => ShowMessage(message, request.PluginId, request.RawPayload, true));
                    PluginHostSingleton.LogDebug(
                        "Async popup started",
                        nameof(HandleAsyncPopup));
                    return BuildAsyncResponse();
                }
                else
                {
                    PluginHostSingleton.LogError(
                        "Popup slot unavailable, returning tooManyRequests",
                        nameof(HandleAsyncPopup));
                    return BuildErrorResponse("tooManyRequests");
                }
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogError("Exception: " + ex.Message, nameof(HandleAsyncPopup));
                return BuildErrorResponse("error");
            }
        }

        /// <summary>
        /// Handles sync display - waits for user action before returning
        /// </summary>
        private async Task<string> HandleSyncDisplay(
            Message message,
            OnDemandShowMessageRequest request,
            MessageType dialogType)
        {
            string messageIdStr = message.Id.ToString();
            try
            {
                PluginHostSingleton.LogDebug(
                    $"Starting sync display for {dialogType}",
                    nameof(HandleSyncDisplay));

                // Check for duplicate requests FIRST
                if (ShouldRejectDueToTooManyRequests(message, dialogType))
                {
                    PluginHostSingleton.LogError(
                        $"Rejecting Request due to tooManyRequests for {dialogType}",
                        nameof(HandleSyncDisplay));
                    return BuildErrorResponse(
                        "tooManyRequests",
                        $"{dialogType} already displayed or shown too recently");
                }

                // Record display time for toast, acquire display slot for popup
                if (dialogType == MessageType.Toast)
                {
                    // The timestamp is written after the rejection check, so two requests that
                    // arrive together can both pass the check. The write applies the check's
                    // 2-second rule atomically, so only the first of them records its time and the
                    // other is rejected here.
                    bool simultaneous = false;
                    _messageDisplayTimes.AddOrUpdate(messageIdStr, DateTime.Now,
                        (key, shownAt) => (simultaneous = (DateTime.Now - shownAt).TotalSeconds < 2.0) ? shownAt : DateTime.Now);
                    if (simultaneous)
                    {
                        return BuildErrorResponse("tooManyRequests", $"{dialogType} already displayed or shown too recently");
                    }
                    PluginHostSingleton.LogDebug(
                        "Recorded display time for toast message " + messageIdStr + " (inside lock)",
                        nameof(HandleSyncDisplay));
                }
                else if (dialogType == MessageType.Popup)
                {
                    // The popup slot is acquired here, not in ShouldRejectDueToTooManyRequests,
                    // which always returns false for popups. TryAcquireShowSlot is the only popup
                    // duplicate guard on the sync path.
                    if (!_popupNotification.TryAcquireShowSlot(messageIdStr))
                    {
                        PluginHostSingleton.LogError("Rejecting sync popup - display slot unavailable", nameof(HandleSyncDisplay));
                        return BuildErrorResponse("tooManyRequests", $"{dialogType} already displayed or shown too recently");
                    }
                    PluginHostSingleton.LogDebug("Popup display slot acquired for message " + messageIdStr, nameof(HandleSyncDisplay));
                }

                // The shared event must be cleared before showing, or a Set left over from an
                // earlier message or error path would let the wait below return at once with a
                // stale or missing answer. This has to happen after the duplicate checks, so a
                // rejected request does not clear the event another request is waiting on.
                ResetToastActionResponseEvent();
                PluginHostSingleton.LogDebug(
                    "Reset toast response event",
                    nameof(HandleSyncDisplay));

                // Display message asynchronously
                await ShowMessage(
                    message,
                    request.PluginId,
                    request.RawPayload,
                    true);

                // Wait for user response
                WaitForToastResponseEvent(message.Id.ToString());

                // Build response with user action
                var result = _userActionResponse.BuildCommandResponse(message.Id.ToString());

                // Cleanup
                ResetToastActionResponseEvent();

                PluginHostSingleton.LogDebug(
                    "Sync display completed, result: " + result,
                    nameof(HandleSyncDisplay));

                return result;
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogError("Exception: " + ex.Message, nameof(HandleSyncDisplay));
                return BuildErrorResponse("error");
            }
        }

        /// <summary>
        /// Checks if a message should be rejected due to too many requests
        /// For Toast: allows if toast not currently showing
        /// For Popup: rejects if already displayed
        /// </summary>
        private bool ShouldRejectDueToTooManyRequests(Message message, MessageType dialogType)
        {
            string messageIdStr = message.Id.ToString();

            if (dialogType == MessageType.Toast)
            {
                PluginHostSingleton.LogDebug(
                    "Checking toast message " + messageIdStr,
                    nameof(ShouldRejectDueToTooManyRequests));

                // PRIORITY CHECK: Reject if currently showing ANY toast (concurrency protection)
                if (_toastNotification.IsShowingMessage())
                {
                    PluginHostSingleton.LogError(
                        "Rejecting - a toast is currently showing",
                        nameof(ShouldRejectDueToTooManyRequests));
                    return true;
                }

                // Check against flooding (milliseconds) + existing check for time throttle (minutes)
                if (_messageDisplayTimes.TryGetValue(messageIdStr, out DateTime lastDisplayTime))
                {
                    TimeSpan elapsed = DateTime.Now - lastDisplayTime;
                    PluginHostSingleton.LogDebug(
                        $"Message {messageIdStr} was last shown {elapsed.TotalSeconds:F2} seconds ago",
                        nameof(ShouldRejectDueToTooManyRequests));

                    // FIRST: Check if within 1-minute cooldown period
                    if (elapsed.TotalMinutes <= 1.0)
                    {
                        // If less than 2 seconds ago, it's likely a simultaneous duplicate - always reject
                        if (elapsed.TotalSeconds < 2.0)
                        {
                            PluginHostSingleton.LogError(
                                $"Rejecting - shown {elapsed.TotalSeconds:F2}s ago (simultaneous request detected)",
                                nameof(ShouldRejectDueToTooManyRequests));
                            return true;
                        }

                        // SECOND: Only check if showing if there's a genuine time gap (more than 2 seconds)
                        bool isCurrentlyShowing = _toastNotification.IsShowingMessage();
                        PluginHostSingleton.LogDebug(
                            $"Less than 1 minute, isCurrentlyShowing={isCurrentlyShowing}",
                            nameof(ShouldRejectDueToTooManyRequests));

                        if (isCurrentlyShowing)
                        {
                            PluginHostSingleton.LogError(
                                $"Rejecting - shown {elapsed.TotalSeconds:F2}s ago AND currently showing another toast",
                                nameof(ShouldRejectDueToTooManyRequests));
                            return true;
                        }

                        PluginHostSingleton.LogDebug(
                            "Allowing - shown recently but not currently showing (onDemand exception)",
                            nameof(ShouldRejectDueToTooManyRequests));
                        return false; // Allow through despite recent display
                    }
                    else
                    {
                        PluginHostSingleton.LogDebug(
                            "Allowing - more than 1 minute has passed",
                            nameof(ShouldRejectDueToTooManyRequests));
                        return false; // Time throttle passed, allow through
                    }
                }

                // FIRST TIME: No dictionary entry for this message
                // Allow it UNLESS another toast is currently showing (concurrency protection)
                bool isShowingNow = _toastNotification.IsShowingMessage();
                PluginHostSingleton.LogDebug(
                    $"Message {messageIdStr} never shown before, isCurrentlyShowing={isShowingNow}",
                    nameof(ShouldRejectDueToTooManyRequests));

                if (isShowingNow)
                {
                    PluginHostSingleton.LogError(
                        "Rejecting - another toast is currently showing",
                        nameof(ShouldRejectDueToTooManyRequests));
                    return true; // Reject due to concurrency
                }

                // First time display and nothing currently showing
                PluginHostSingleton.LogDebug(
                    "Allowing - first time display and no toast currently showing",
                    nameof(ShouldRejectDueToTooManyRequests));
                return false; // Allow through
            }
            else if (dialogType == MessageType.Popup)
            {
                // Slot acquisition is handled in HandleSyncDisplay with dialogType == Popup
                PluginHostSingleton.LogDebug(
                    "Popup message " + messageIdStr + " - slot acquisition handled at display time",
                    nameof(ShouldRejectDueToTooManyRequests));
                return false;
            }

            PluginHostSingleton.LogDebug(
                "Unknown dialog type, allowing by default",
                nameof(ShouldRejectDueToTooManyRequests));
            return false;
        }

        /// <summary>
        /// Internal method to show notification through appropriate service provider
        /// </summary>
        private async System.Threading.Tasks.Task ShowMessage(
            Message message,
            string requestId,
            string data,
            bool onDemand)
        {
            try
            {
                PluginHostSingleton.LogDebug(
                    $"Displaying message {message.Id}",
                    nameof(ShowMessage));

                MessageType dialogType = message.GetDialogType();

                if (dialogType == MessageType.Toast)
                {
                    PluginHostSingleton.LogDebug(
                        "Using ToastNotification handler",
                        nameof(ShowMessage));
                    await _toastNotification.Show(message, requestId, data, onDemand);
                }
                else if (dialogType == MessageType.Popup)
                {
                    PluginHostSingleton.LogDebug(
                        "Using PopupNotification handler",
                        nameof(ShowMessage));
                    await _popupNotification.Show(message, requestId, data, onDemand);
                }
                else
                {
                    PluginHostSingleton.LogError(
                        $"Unknown dialog type for message {message.Id}",
                        nameof(ShowMessage));
                    _userActionResponse.SetUserAction(message.Id.ToString(), "error");
                    SetToastActionResponseEvent();
                }
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogError(
                    "Error displaying message: " + ex.Message,
                    nameof(ShowMessage));

                // Release the popup display slot so queued requests can proceed
                if (message.GetDialogType() == MessageType.Popup)
                {
                    _popupNotification.ReleaseShowSlot(message.Id.ToString());
                }

                // Records "error" and signals, so a sync caller blocked in the wait gets an answer
                // at once instead of sitting out the 45 s timeout.
                _userActionResponse.SetUserAction(message.Id.ToString(), "error");
                SetToastActionResponseEvent();
            }
        }

        #endregion

        #region Private Helper Methods - Hide

        /// <summary>
        /// Hides a message by trying the popup handler first and then the toast handler.
        /// Returns a not found response when neither handler reports a result.
        /// </summary>
        /// <param name="messageId">ID of the message to hide</param>
        /// <param name="requestData">Raw JSON request containing message_id</param>
        /// <returns>Hide response JSON</returns>
        private string HideMessageByType(string messageId, string requestData)
        {
            try
            {
                PluginHostSingleton.LogDebug($"Attempting to hide message {messageId}", nameof(HideMessageByType));

                // Try popup first
                string popupResult = _popupNotification.HideMessage(requestData);

                // If popup was showing and closed, return its result
                if (!string.IsNullOrEmpty(popupResult) && popupResult.Contains("closed"))
                {
                    PluginHostSingleton.LogDebug($"Popup message {messageId} hidden successfully", nameof(HideMessageByType));
                    return popupResult;
                }

                // Try toast
                string toastResult = _toastNotification.HideMessage(requestData);
                // Any non-empty toast answer is returned as it is, including "cannot be closed" or
                // "not found".
                if (!string.IsNullOrEmpty(toastResult))
                {
                    PluginHostSingleton.LogDebug($"Toast result: {toastResult}", nameof(HideMessageByType));
                    return toastResult;
                }

                // Return popup result for not-found/error cases
                if (!string.IsNullOrEmpty(popupResult))
                {
                    PluginHostSingleton.LogDebug($"Message {messageId} not found or not displayed", nameof(HideMessageByType));
                    return popupResult;
                }

                // Message not currently showing in any UI
                PluginHostSingleton.LogDebug($"Message {messageId} not currently displayed", nameof(HideMessageByType));
                return BuildHideNotFoundResponse();
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogError("Exception occurred: " + ex.Message, nameof(HideMessageByType));
                return BuildHideErrorResponse("error");
            }
        }

        #endregion

        #region Private Helper Methods - Error Handling
        /// <summary>
        /// Handles the case when a message is not found in the digest
        /// </summary>
        private string HandleMessageNotFound(OnDemandShowMessageRequest request)
        {
            PluginHostSingleton.LogError("Message spec not found in digest", nameof(HandleMessageNotFound));

            if (request.IsMqttNotification)
            {
                NotifyLcpOnError(request.PluginId, "unknown messageId");
            }

            // No message ID is known here, so the action is recorded without one.
            _userActionResponse.SetUserAction("error");
            SetToastActionResponseEvent();
            return BuildErrorResponse("error");
        }

        /// <summary>
        /// Handles the case when a message is not eligible for display
        /// </summary>
        private string HandleMessageNotEligible(
            Message message,
            OnDemandShowMessageRequest request,
            MessageEvaluationResult evaluationResult)
        {
            PluginHostSingleton.LogError(
                $"Message {message.Id} not eligible, Reason: {evaluationResult.FailureReason}",
                nameof(HandleMessageNotEligible));

            _lcpResponse.SetFailureReason(
                message.Id.ToString(),
                evaluationResult.FailureReason ?? "conditions not met");

            var visualVariant = message.GetVisualVariant();
            // MQTT notice is sent only when the variant asks for it; HandleMessageNotFound instead
            // uses the request's isMqttNotification flag.
            if (visualVariant?.NotifyWithMqtt ?? false)
            {
                NotifyLcpOnError(request.PluginId, evaluationResult.FailureReason ?? "conditions not met");
            }

            _userActionResponse.SetUserAction(message.Id.ToString(), "error");
            SetToastActionResponseEvent();

            var telemetryUtils = UtilityProvider.Instance?.Get<TelemetryUtils>();
            if (telemetryUtils == null)
            {
                PluginHostSingleton.LogError("TelemetryUtils instance is null in ShowMessageNotification.", nameof(HandleMessageNotEligible));
            }
            else
            {
                telemetryUtils.LogTelemetryForMessage(message, evaluationResult);
            }
            return BuildErrorResponse("error", evaluationResult.FailureReason ?? "conditions not met");
        }


        /// <summary>
        /// Sends MQTT notification to LCP indicating failure
        /// </summary>
        private void NotifyLcpOnError(string requestId, string failureReason)
        {
            try
            {
                var notifyLcpData = new NotifyLCPData
                {
                    notify = "deviceactionstate"
                };

                // The "%K" form emits the local offset, so "at" reads like
                // 2024-01-02T10:15:00+01:00 in local time rather than UTC; InvariantCulture keeps
                // the digits and separators fixed whatever the user's locale is.
                var formattedAt = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss%K", CultureInfo.InvariantCulture);
                // The payload is built by hand: requestId, which comes from the request, is
                // written as an escaped JSON string; failureReason, one of the plug-in's own
                // reasons, is inserted verbatim. The outer object is then serialized normally, so
                // param travels as a JSON string holding this text.
                notifyLcpData.param = "{\"action_cmd\": \"showmessage\", \"value\": \"error\"," +
                                      "\"action_param\": " + JsonConvert.ToString(requestId) + "," +
                                      "\"failure_reason\": \"" + failureReason + "\"," +
                                      "\"at\": \"" + formattedAt + "\"}";

                var lcpResponse = PluginHostSingleton.Send("Notify-LCP", JsonConvert.SerializeObject(notifyLcpData));
                PluginHostSingleton.LogDebug(
                    $"LCP notified, response: {lcpResponse}",
                    nameof(NotifyLcpOnError));
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogError(
                    "Exception notifying LCP: " + ex.Message,
                    nameof(NotifyLcpOnError));
            }
        }
        #endregion

        #region Private Helper Methods - Toast Synchronization

        /// <summary>
        /// Signals the toast response event to notify waiting threads
        /// </summary>
        private void SetToastActionResponseEvent()
        {
            try
            {
                _toastResponseEvent?.Set();
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogError("Exception: " + ex.Message, nameof(SetToastActionResponseEvent));
            }
        }

        /// <summary>
        /// Waits for a user response to a displayed toast notification
        /// </summary>
        /// <param name="messageId">Message ID being waited for</param>
        private void WaitForToastResponseEvent(string messageId)
        {
            try
            {
                PluginHostSingleton.LogDebug(
                    "Waiting for response for message " + messageId,
                    nameof(WaitForToastResponseEvent));

                // Blocks the calling thread for up to 45 000 ms (45 s) even though the caller is
                // async. On timeout the answer is recorded as "buttonIdNone" and copied into the
                // LCP response, so BuildCommandResponse always finds a value afterwards. A Set
                // from any other path (an error, another message) also ends this wait early,
                // because the event is shared.
                if (WaitHandle.WaitAny(new WaitHandle[] { _toastResponseEvent }, 45000) == WaitHandle.WaitTimeout)
                {
                    PluginHostSingleton.LogDebug(
                        "No toast response event occured. Setting buttonIdNone user action for " + messageId,
                        nameof(WaitForToastResponseEvent));
                    _userActionResponse.SetUserAction(messageId, "buttonIdNone");
                    _lcpResponse.SetValue(messageId, _userActionResponse.GetUserAction(messageId));
                    PluginHostSingleton.LogError("Wait TimeOut", nameof(WaitForToastResponseEvent));
                }

                PluginHostSingleton.LogDebug(
                    "Response received for message " + messageId,
                    nameof(WaitForToastResponseEvent));
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogError(
                    "Exception: " + ex.Message,
                    nameof(WaitForToastResponseEvent));
            }
        }

        /// <summary>
        /// Resets the toast response event for the next notification
        /// </summary>
        private void ResetToastActionResponseEvent()
        {
            try
            {
                _toastResponseEvent?.Reset();
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogError("Exception: " + ex.Message, nameof(ResetToastActionResponseEvent));
            }
        }
        #endregion

        #region Private Helper Methods - Response Building

        /// <summary>
        /// Builds an error response JSON
        /// </summary>
        private string BuildErrorResponse(string userAction, string reason = null)
        {
            // The reason text is concatenated without JSON escaping, so callers must pass strings
            // free of quotes and backslashes; the fixed literals used in this class meet that, but
            // an evaluator failure reason containing a quote would produce invalid JSON.
            var response = "{\"userAction\": \"" + userAction + "\"";
            if (!string.IsNullOrEmpty(reason))
            {
                response += ", \"reason\": \"" + reason + "\"";
            }
            response += "}";
            return response;
        }

        /// <summary>
        /// Builds an async response (empty user action, no blocking)
        /// </summary>
        private string BuildAsyncResponse()
        {
            // An empty userAction tells the caller that the popup was started and that no answer
            // will follow in this response.
            return "{\"userAction\": \"\"}";
        }

        /// <summary>
        /// Builds an error response JSON for hide operation
        /// </summary>
        private string BuildHideErrorResponse(string action, string reason = null)
        {
            var response = "{\"action\": \"" + action + "\"";
            if (!string.IsNullOrEmpty(reason))
            {
                response += ", \"reason\": \"" + reason + "\"";
            }
            response += "}";
            return response;
        }

        /// <summary>
        /// Builds a not found response for hide operation
        /// </summary>
        private string BuildHideNotFoundResponse()
        {
            return "{\"action\": \"not found\"}";
        }

        #endregion
    }
}
