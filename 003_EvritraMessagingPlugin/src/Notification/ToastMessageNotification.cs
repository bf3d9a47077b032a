/*
 * Shows a digest message as a Windows toast and turns what the user does with it into a recorded
 * outcome. Show picks the visual variant and expiry, and ShowToast builds the toast through
 * BuildToast, which saves the first image locally and appends tracking data to the button and
 * launch arguments, then subscribes the activation, dismissal and failure handlers. Those handlers
 * parse the '&'-separated argument strings, choose an action id and a display result, launch any
 * protocol, and report through the user-action response, the LCP response and telemetry. Most
 * outcomes pass through LogDebugAndSetAction, which stores the action and signals the shared wait
 * handle. A toast that times out into the tray may instead be passed on through GMAMsgCenter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Evritra.MessagingPlugin.DigestHandler;
using Evritra.MessagingPlugin.GMA;
using Evritra.MessagingPlugin.Providers;
using Evritra.MessagingPlugin.ResponseManagers;
using Evritra.MessagingPlugin.Telemetry;
using Evritra.MessagingPlugin.Utils;
using Microsoft.Toolkit.Uwp.Notifications;
using Microsoft.Win32;
using PluginUtilities;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;
using XmlDocument = Windows.Data.Xml.Dom.XmlDocument;

namespace Evritra.MessagingPlugin.Notification
{
    /// <summary>
    /// Implements INotification for toasts. One instance holds a single MessageState, so only the
    /// most recently shown toast is tracked as current, while every toast it shows keeps its own
    /// handlers subscribed.
    /// </summary>
    public class ToastMessageNotification : INotification
    {
        /// <summary>
        /// Client version, and with the next field the device id, written into every tracking
        /// string by GetTrackingParams.
        /// </summary>
        private readonly string _udcVersion;
        private readonly string _deviceId;
        /// <summary>
        /// Signalled after a user action has been stored, so a waiter can read the result; it may
        /// be null, hence the ?. calls.
        /// </summary>
        private readonly ManualResetEvent _toastNotificationActionResponse;
        private readonly string _apiBaseUri;
        /// <summary>
        /// Receives per message id the action id, or 'error', 'buttonIdNone' or a decline action;
        /// it may be null.
        /// </summary>
        private readonly UserActionResponse _userActionResponse;
        /// <summary>
        /// Keys passed to ParseWithKnownVars by AppendTrackingParams and
        /// GetProtocolBasedOnPriority; the other parsing methods build an identical local array.
        /// </summary>
        private readonly string[] _knownParams = { "actionId", "actionIntent", "actionType", "protocol" };
        private readonly DigestManager _digestManager;
        /// <summary>
        /// Per-message result store (action value, failure reason, request id) that is pushed out
        /// with NotifyLCP.
        /// </summary>
        private readonly LcpResponse _lcpResponse;
        private readonly TelemetryUtils _telemetryUtility;
        /// <summary>
        /// Shared by all toasts this instance shows: ShowToast sets its message id and showing
        /// flag, and the activation, failure and dismissal handlers clear the flag.
        /// </summary>
        private readonly MessageState _currentToastState;

        /// <summary>
        /// Stores the collaborators as given; the digest manager and telemetry are instead fetched
        /// from the UtilityProvider singleton at construction time.
        /// </summary>
        public ToastMessageNotification(
            string udcVersion,
            string deviceId,
            UserActionResponse userActionResponse,
            ManualResetEvent setToastActionResponseEvent,
            string apiBaseUri,
            LcpResponse lcpResponse)
        {
            _udcVersion = udcVersion;
            _deviceId = deviceId;
            _toastNotificationActionResponse = setToastActionResponseEvent;
            _userActionResponse = userActionResponse;
            _apiBaseUri = apiBaseUri;
            _lcpResponse = lcpResponse;
            _currentToastState = new MessageState();
            _digestManager = UtilityProvider.Instance.Get<DigestManager>();
            _telemetryUtility = UtilityProvider.Instance.Get<TelemetryUtils>();
        }

        /// <summary>
        /// Builds the tracking string with pairs joined by '$' rather than '&amp;', because it ends
        /// up inside a protocol value that itself sits in an '&amp;'-separated argument string; '$'
        /// is turned back into '&amp;' at launch. Example: message M, variant V and arguments
        /// holding actionId=Btn1 give messageId=M$variantId=V$actionId=btn1$deviceID=…, then model,
        /// country and client version. A null digest yields "".
        /// </summary>
        internal string GetTrackingParams(Message digest, string arguments, string visualVariantId)
        {
            string trackingParams = "";
            if (digest == null)
            {
                PluginHostSingleton.LogDebug("Invalid digest", "GetTrackingParams");
                return trackingParams;
            }

            string countryCode = "";
            string deviceModel = "";
            // Both outputs start empty, so if the cache call leaves them untouched the string
            // carries empty model and country values.
            Utils.Utils.GetCountryCodeAndModelFromUdcCache(ref deviceModel, ref countryCode);

            // When arguments hold no actionId, ExtractQueryParameter returns null, which
            // interpolates as nothing and leaves '$actionId=' with no value.
            trackingParams = $"messageId={digest.Id}" +
                             $"$variantId={visualVariantId}" +
                             $"$actionId={ExtractQueryParameter(arguments, "actionId")}" +
                             $"$deviceID={_deviceId}" +
                             $"$model={deviceModel}" +
                             $"$country={countryCode}" +
                             $"$clientVersion={_udcVersion}";
            return trackingParams;
        }

        /// <summary>
        /// Returns the lower-cased value of the first '&amp;'-separated pair whose key matches,
        /// ignoring case, or null when none does. A pair must split into exactly two parts on '=',
        /// so 'protocol=x?a=b' is skipped. Example: 'actionId=Btn1&amp;actionType=none' with
        /// 'ACTIONID' returns 'btn1'. A null queryString throws.
        /// </summary>
        internal string ExtractQueryParameter(string queryString, string parameterName)
        {
            foreach (string queryStr in queryString.Split('&'))
            {
                string[] queryParam = queryStr.Split('=');
                if (queryParam.Length == 2 &&
                    string.Equals(queryParam[0], parameterName, StringComparison.OrdinalIgnoreCase))
                {
                    return queryParam[1].ToLower();
                }
            }

            return null;
        }

        /// <summary>
        /// Scans action elements in document order and reports the first one whose arguments hold
        /// actionIntent equal to requiredIntent, comparing key and value ignoring case. That
        /// action's full argument string is returned through argumentString, which stays ""
        /// otherwise. Actions with missing or empty arguments are skipped, and a null document
        /// gives false.
        /// </summary>
        internal bool DoesToastContainsRequiredIntent(XmlDocument toastXmlDocument, string requiredIntent,
            out string argumentString)
        {
            argumentString = "";
            if (toastXmlDocument == null)
            {
                return false;
            }

            var elements = toastXmlDocument.GetElementsByTagName("action");
            foreach (var element in elements)
            {
                XmlElement xmlElement = (XmlElement)element;
                if (xmlElement.Attributes != null)
                {
                    if (!string.IsNullOrEmpty(xmlElement.GetAttribute("arguments")))
                    {
                        var xmlArguments = xmlElement.GetAttribute("arguments");
                        string[] queryParams = xmlArguments.Split('&');
                        foreach (string queryParam in queryParams)
                        {
                            string[] keyValue = queryParam.Split('=');
                            // Pairs with other than exactly one '=' are ignored, so only a plain
                            // pair such as 'actionIntent=engaged' can match.
                            if (keyValue.Length == 2 &&
                                string.Equals(keyValue[0], "actionIntent", StringComparison.OrdinalIgnoreCase) &&
                                string.Equals(keyValue[1], requiredIntent, StringComparison.OrdinalIgnoreCase))
                            {
                                PluginHostSingleton.LogDebug($"The toast has an action with action intent {requiredIntent}",
                                    "DoesToastContainsRequiredIntent");
                                argumentString = xmlArguments;
                                return true;
                            }
                        }
                    }
                }
            }
            PluginHostSingleton.LogDebug($"The toast does not have an action with action intent {requiredIntent}",
                "DoesToastContainsRequiredIntent");
            return false;
        }

        /// <summary>
        /// Counts every action element, including those without arguments;
        /// GetActionForDeclineIntent uses the count to tell multi-button toasts apart.
        /// </summary>
        internal int GetToastButtonCount(XmlDocument toastXmlDocument)
        {
            if (toastXmlDocument == null)
            {
                return 0;
            }
            return toastXmlDocument.GetElementsByTagName("action").Count();
        }

        /// <summary>
        /// Returns the full arguments of the first action, in document order, that has non-empty
        /// arguments and no actionIntent equal to intent (ignoring case). Returns "" for a null
        /// document or when every such action carries the intent. Example: buttons
        /// 'actionIntent=engaged&amp;…' then 'actionId=later' with intent 'engaged' return
        /// 'actionId=later'.
        /// </summary>
        internal string GetArgumentsWithoutGivenIntent(XmlDocument toastXmlDocument, string intent)
        {
            if (toastXmlDocument == null)
            {
                return "";
            }

            var elements = toastXmlDocument.GetElementsByTagName("action");
            foreach (var element in elements)
            {
                XmlElement xmlElement = (XmlElement)element;
                if (xmlElement.Attributes != null)
                {
                    if (!string.IsNullOrEmpty(xmlElement.GetAttribute("arguments")))
                    {
                        var hasIntent = false;
                        var xmlArguments = xmlElement.GetAttribute("arguments");
                        string[] queryParams = xmlArguments.Split('&');
                        foreach (string queryParam in queryParams)
                        {
                            string[] keyValue = queryParam.Split('=');
                            if (keyValue.Length == 2 &&
                                string.Equals(keyValue[0], "actionIntent", StringComparison.OrdinalIgnoreCase) &&
                                string.Equals(keyValue[1], intent, StringComparison.OrdinalIgnoreCase))
                            {
                                PluginHostSingleton.LogDebug($"The arguments has an action with action intent {intent}",
                                    "GetArgumentsWithoutGivenIntent");
                                // The loop runs on after a match, but one match is enough to
                                // disqualify this action.
                                hasIntent = true;
                            }
                        }

                        if (!hasIntent)
                        {
                            PluginHostSingleton.LogDebug($"The toast has an action without action intent {intent}",
                                "GetArgumentsWithoutGivenIntent");
                            PluginHostSingleton.LogDebug($"Returning the arguments: {xmlArguments}",
                                "GetArgumentsWithoutGivenIntent");
                            return xmlArguments;
                        }
                    }
                }
            }
            PluginHostSingleton.LogDebug($"The toast has only actions with action intent {intent}",
                "GetArgumentsWithoutGivenIntent");
            return "";
        }

        /// <summary>
        /// Rewrites one argument string so that an https protocol carries the tracking data; any
        /// other action type or scheme returns arguments unchanged. A protocol without '?' gets '?'
        /// plus tracking and one with '?' gets '$' plus tracking, and a fixed channelId pair is
        /// added unless channelid already appears. The swap is a substring replace of the original
        /// protocol text, so every copy of it in arguments changes.
        /// </summary>
        internal string AppendTrackingParams(string arguments, Message message, string variantId)
        {
            PluginHostSingleton.LogDebug($"arguments are {arguments}", "AppendTrackingParams");

            Dictionary<string, string> queryParamsDict = Utils.Utils.ParseWithKnownVars(arguments, _knownParams);
            // Indexes actionType and protocol directly and compares 'protocol' exactly; a parse
            // result lacking a key throws, which the calling Update method catches and logs.
            if (string.Equals(queryParamsDict["actionType"], "protocol") &&
                !string.IsNullOrEmpty(queryParamsDict["protocol"]))
            {
                string originalProtocol = queryParamsDict["protocol"];
                if (originalProtocol.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    var modifiedProtocol = originalProtocol;
                    if (modifiedProtocol.Contains('?'))
                    {
                        modifiedProtocol = modifiedProtocol + "$" + GetTrackingParams(message, arguments, variantId);
                    }
                    else
                    {
                        modifiedProtocol = modifiedProtocol + "?" + GetTrackingParams(message, arguments, variantId);
                    }

                    // Case-insensitive substring test over the whole protocol, including the
                    // tracking just appended.
                    if (!modifiedProtocol.ToLower().Contains("channelid"))
                    {
                        modifiedProtocol += "$channelId=0F9C839C-B366-47FC-9251-97B675DC39BB";
                    }

                    PluginHostSingleton.LogDebug($"Updated protocol {modifiedProtocol}", "AppendTrackingParams");
                    // Any '&' left in the protocol becomes '$' so the rewritten value cannot split
                    // the outer '&'-separated arguments; ValidateProtocol and
                    // ProcessProtocolFromAction reverse this.
                    string modifiedProtocolWithAmp = modifiedProtocol.Replace("&", "$");

                    return arguments.Replace(originalProtocol, modifiedProtocolWithAmp);
                }
            }

            PluginHostSingleton.LogDebug("Protocol is not present for this button action.", "AppendTrackingParams");
            return arguments;
        }

        /// <summary>
        /// Rewrites the arguments attribute of each action element in place through
        /// AppendTrackingParams, but only when the variant asks for tracking. Any exception,
        /// including one from a null variant or document, is logged, and actions already rewritten
        /// stay rewritten.
        /// </summary>
        internal void UpdateToastArguments(XmlDocument toastXmlDocument, Message digest, VisualVariant visualVariant)
        {
            try
            {
                if (!visualVariant.AppendTrackingParams)
                {
                    PluginHostSingleton.LogDebug("AppendTrackingParams is false", "UpdateToastArguments");
                    return;
                }

#pragma warning disable CS0619
                var elements = toastXmlDocument.GetElementsByTagName("action");
#pragma warning restore CS0619
                foreach (var element in elements)
                {
                    XmlElement xmlElement = (XmlElement)element;
                    if (xmlElement.Attributes != null)
                    {
                        if (!string.IsNullOrEmpty(xmlElement.GetAttribute("arguments")))
                        {
                            var xmlArguments = xmlElement.GetAttribute("arguments");
                            PluginHostSingleton.LogDebug($"arguments are {xmlArguments}", "UpdateToastArguments");
                            string updatedXmlArguments =
                                AppendTrackingParams(xmlArguments, digest, visualVariant.Id.ToString());
                            xmlElement.SetAttribute("arguments", updatedXmlArguments);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogError($"Exception occured while updating toast arguments {ex.Message}",
                    "UpdateToastArguments");
            }
        }

        /// <summary>
        /// Same as UpdateToastArguments but for the launch attribute on the root element, which
        /// holds the arguments for a click on the toast body.
        /// </summary>
        internal void UpdateLaunchArguments(XmlDocument toastXmlDocument, Message digest, VisualVariant visualVariant)
        {
            try
            {
                if (!visualVariant.AppendTrackingParams)
                {
                    PluginHostSingleton.LogDebug("AppendTrackingParams is false", "UpdateLaunchArguments");
                    return;
                }

                string xmlLaunchArguments = toastXmlDocument.DocumentElement.GetAttribute("launch");
                if (!string.IsNullOrEmpty(xmlLaunchArguments))
                {
                    string updatedXmlLaunchArguments =
                        AppendTrackingParams(xmlLaunchArguments, digest, visualVariant.Id.ToString());
                    toastXmlDocument.DocumentElement.SetAttribute("launch", updatedXmlLaunchArguments);
                }
                else
                {
                    PluginHostSingleton.LogDebug("Launch attribute is missing or empty.", "UpdateLaunchArguments");
                }
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogError($"Exception occured while updating toast launch argument {ex.Message}",
                    "UpdateLaunchArguments");
            }
        }

        /// <summary>
        /// Parses the variant's toast XML, downloads the first image element's src to a uniquely
        /// named temp .jpg and points src at it, then appends tracking to action and launch
        /// arguments. Tag and Group are both the message id, which the later digest lookups, tray
        /// checks and group removal rely on. Returns null when the XML cannot be loaded or the
        /// toast cannot be built; a failed image download is only logged and the remote src stays.
        /// </summary>
        private async Task<ToastNotification> BuildToast(Message digest, VisualVariant visualVariant)
        {
            try
            {
                // Each toast's clean-up deletes its own image.
                string temporaryFilePath = null;
                XmlDocument toastXmlDocument = new XmlDocument();
                toastXmlDocument.LoadXml(visualVariant.WindowsToastXml);
                var imageElements = toastXmlDocument.GetElementsByTagName("image");
                // Only the first image element is handled; any further images keep their original
                // src.
                var imageElement = imageElements.Item(0);
                if (imageElement != null)
                {
                    var srcAttribute = imageElement.Attributes.GetNamedItem("src");
                    string imageUrl = srcAttribute?.NodeValue.ToString();

                    if (!string.IsNullOrEmpty(imageUrl))
                    {
                        try
                        {
                            using (HttpClient httpClient = new HttpClient())
                            {
                                byte[] imageBytes = await httpClient.GetByteArrayAsync(imageUrl);

                                // Save the image to a temporary location
                                string tempFilePath = System.IO.Path.Combine(
                                    System.IO.Path.GetTempPath(),
                                    $"toast-image-{Guid.NewGuid()}.jpg");

                                // Assigned before the write, so if WriteAllBytes throws the
                                // cleanup handlers still receive this path.
                                temporaryFilePath = tempFilePath;

                                PluginHostSingleton.LogDebug(
                                    "Saving image to temporary path " + tempFilePath,
                                    "BuildToast");

                                System.IO.File.WriteAllBytes(tempFilePath, imageBytes);

                                // Update the image element's src to the local file path
                                var localSrcAttribute = imageElement.Attributes.GetNamedItem("src");
                                if (localSrcAttribute != null)
                                {
                                    localSrcAttribute.NodeValue = tempFilePath;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            PluginHostSingleton.LogDebug(
                                "Unable to download toast image with URL " + imageUrl +
                                ". Exception message is " + ex.Message,
                                "BuildToast");
                        }
                    }
                }

                // Tracking is appended to the document after the image rewrite and before the
                // document is handed to ToastNotification.
                UpdateToastArguments(toastXmlDocument, digest, visualVariant);
                UpdateLaunchArguments(toastXmlDocument, digest, visualVariant);
                PluginHostSingleton.LogDebug("replaced xml is : " + toastXmlDocument.GetXml(), "BuildToast");
                ToastNotification toast = new ToastNotification(toastXmlDocument)
                {
                    Tag = digest.Id.ToString(),
                    Group = digest.Id.ToString()
                };

                // These cleanup handlers run alongside the ones ShowToast subscribes. Whether the
                // toast is activated, dismissed or fails, CleanupImage gets this toast's own path,
                // which is null when no image was saved.
                toast.Activated += (sender, args) =>
                {
                    Utils.Utils.CleanupImage(temporaryFilePath);
                };
                toast.Dismissed += (sender, args) =>
                {
                    Utils.Utils.CleanupImage(temporaryFilePath);
                };
                toast.Failed += (sender, args) => { Utils.Utils.CleanupImage(temporaryFilePath); };
                return toast;
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogDebug(
                    $"Exception occured while loading xml or building system toast. {ex.Message}",
                    "BuildToast");
            }

            return null;
        }

        /// <summary>
        /// Returns the actionIntent lower-cased, or "" when it is absent or empty, so
        /// GetTelemetryResultTypeDecision can compare against lower-case literals.
        /// </summary>
        private string GetActionIntent(Dictionary<string, string> arguments)
        {
            return arguments.ContainsKey("actionIntent") && !string.IsNullOrEmpty(arguments["actionIntent"])
                ? arguments["actionIntent"].ToLower()
                : "";
        }

        /// <summary>
        /// Uses the explicit actionId when it is present and non-empty. Otherwise it Base64-encodes
        /// the UTF-8 argument string, or the fixed text 'actionId=;' when that string is empty, so
        /// buttons without ids still get distinct values as long as their arguments differ. The
        /// result is non-empty either way.
        /// </summary>
        private string GetActionId(Dictionary<string, string> arguments, string argumentsFromToast)
        {
            var argumentStringForNoActionId = string.IsNullOrEmpty(argumentsFromToast)
                ? "actionId=;"
                : argumentsFromToast;
            return arguments.ContainsKey("actionId") && !string.IsNullOrEmpty(arguments["actionId"])
                ? arguments["actionId"]
                : Convert.ToBase64String(Encoding.UTF8.GetBytes(argumentStringForNoActionId));
        }

        /// <summary>
        /// Rejects a missing protocol, and any protocol containing 'http' (after '$' is turned back
        /// into '&amp;') that IsValidHttpsUrl refuses; other schemes pass unchecked. Each rejection
        /// stores 'error' through LogDebugAndSetAction under messageId, which callers pass as the
        /// toast tag, and signals the wait handle.
        /// </summary>
        private bool ValidateProtocol(string messageId, Dictionary<string, string> arguments)
        {
            arguments.TryGetValue("protocol", out string argumentProtocol);
            if (string.IsNullOrEmpty(argumentProtocol))
            {
                LogDebugAndSetAction(messageId, "Protocol is not provided", "error");
                return false;
            }

            string protocolToBeUsed = argumentProtocol.Replace("$", "&");
            // A lower-cased substring test, so a protocol that mentions http anywhere goes through
            // the https check.
            if (protocolToBeUsed.ToLower().Contains("http") && !Utils.Utils.IsValidHttpsUrl(protocolToBeUsed))
            {
                LogDebugAndSetAction(messageId, "Invalid Protocol", "error");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Turns one activation into outcomes by parsing argumentString and deriving the action id,
        /// intent and display result, then branching on actionType. Non-protocol actions record the
        /// action id as the user action and LCP value. Protocol actions are validated and launched,
        /// and an invalid protocol records 'error' with reason 'invalid protocol'. Each branch ends
        /// with NotifyLCP and completed telemetry.
        /// </summary>
        internal void HandleActivatedToastArgs(string tag, XmlDocument toastContent, Message message,
            string argumentString)
        {
            // Cleared first, so the state shows the toast as gone even if the handling below
            // throws.
            _currentToastState.SetIsShowingMessage(tag, false);

            var knownParams = new[] { "actionId", "actionIntent", "actionType", "protocol" };
            var arguments = Utils.Utils.ParseWithKnownVars(argumentString, knownParams);
            PluginHostSingleton.LogDebug("Toast Arguments: " + argumentString, "HandleActivatedToastArgs");
            // The raw argument string, not the parsed dictionary, feeds the Base64 fallback id.
            string actionId = GetActionId(arguments, argumentString);
            PluginHostSingleton.LogDebug(
                "HandleToastActivated : received action id " + actionId,
                "HandleActivatedToastArgs");
            var actionIntent = GetActionIntent(arguments);
            PluginHostSingleton.LogDebug(
                "HandleToastActivated : received action intent " +
                (string.IsNullOrEmpty(actionIntent) ? "none" : actionIntent),
                "HandleActivatedToastArgs");
            // Needs the toast content as well as the intent, because a click without an intent
            // counts as dismissed when the toast also offers an engaged button.
            var displayType = GetTelemetryResultTypeDecision(toastContent, actionIntent);
            PluginHostSingleton.LogDebug(string.Format("Calculated display result status is {0}", displayType),
                "HandleActivatedToastArgs");
            arguments.TryGetValue("actionType", out string argumentActionType);
            PluginHostSingleton.LogDebug(
                "HandleToastActivated : received action type " + (string.IsNullOrEmpty(argumentActionType)
                    ? "none"
                    : argumentActionType),
                "HandleActivatedToastArgs");
            // The three tests reduce to one rule: any type other than 'protocol' (ignoring case),
            // including a missing or 'none' type, is treated as a plain button.
            if (string.IsNullOrEmpty(argumentActionType) || argumentActionType.ToLower() == "none" ||
                argumentActionType.ToLower() != "protocol")
            {
                // The user action is keyed by tag and the LCP calls by message.Id; both hold the
                // message id because BuildToast sets Tag from it.
                LogDebugAndSetAction(tag, "HandleToastActivated : action type is none", actionId);
                _lcpResponse.SetValue(message.Id.ToString(), actionId);
                _lcpResponse.NotifyLCP(message.Id.ToString(), message.GetVisualVariant()?.NotifyWithMqtt ?? false);
                // Telemetry pattern used throughout: set action data and display result first,
                // then call CheckAndLogTelemetry with Completed to log them.
                _telemetryUtility.SetActionData("none", actionId);
                _telemetryUtility.SetDisplayResult(displayType);
                _telemetryUtility.CheckAndLogTelemetry(TelemetryUtils.MessageStatusType.Completed, message, false, true);
            }
            else
            {
                if (ValidateProtocol(tag, arguments))
                {
                    // ProcessProtocolFromAction stores the LCP value and telemetry itself, so only
                    // the notify happens here, after it.
                    ProcessProtocolFromAction(arguments["protocol"], message, displayType, actionId, argumentActionType);
                    _lcpResponse.NotifyLCP(message.Id.ToString(),
                        message.GetVisualVariant()?.NotifyWithMqtt ?? false);
                }
                else
                {
                    // ValidateProtocol has already stored 'error' as the user action; this records
                    // the same outcome for LCP and telemetry.
                    _lcpResponse.SetValue(message.Id.ToString(), "error");
                    _lcpResponse.SetFailureReason(message.Id.ToString(), "invalid protocol");
                    _lcpResponse.NotifyLCP(message.Id.ToString(), message.GetVisualVariant()?.NotifyWithMqtt ?? false);
                    _telemetryUtility.SetActionData("protocol", actionId);
                    _telemetryUtility.SetDisplayResult(TelemetryUtils.DisplayResultType.Error);
                    _telemetryUtility.CheckAndLogTelemetry(TelemetryUtils.MessageStatusType.Completed, message, false,
                        true);
                }
            }
        }

        /// <summary>
        /// Activation handler subscribed by ShowToast. It looks the message up by tag and removes
        /// the toast's group from history before handling, so the toast leaves the tray even if
        /// handling fails. ToastActivatedEventArgs go to HandleActivatedToastArgs, while any other
        /// args only log an Error result. An exception from handling stores 'error', logs Error
        /// telemetry and signals the wait handle.
        /// </summary>
        private void HandleToastActivated(ToastNotification sender, object args)
        {
            // This will be called when user clicks anywhere in the toast
            var messageFromDigest = _digestManager.FindMessage(sender.Tag);

            // Clear the notification from tray regardless of success or failure
            ToastNotificationManagerCompat.History.RemoveGroup(sender.Group);
            PluginHostSingleton.LogDebug("Toast with ID: " + sender.Tag + " removed from notification tray",
                "HandleToastActivated");

            try
            {
                if (args is ToastActivatedEventArgs arguments)
                {
                    HandleActivatedToastArgs(sender.Tag, sender.Content, messageFromDigest, arguments.Arguments);
                }
                else
                {
                    PluginHostSingleton.LogDebug("HandleToastActivated : action not provided",
                        "HandleToastActivated");
                    _telemetryUtility.SetDisplayResult(TelemetryUtils.DisplayResultType.Error);
                    _telemetryUtility.CheckAndLogTelemetry(TelemetryUtils.MessageStatusType.Completed, sender.Tag, false,
                        true);
                }
            }
            catch (Exception e)
            {
                PluginHostSingleton.LogDebug($"Exception while handling the action {e}",
                    "HandleToastActivated");
                _userActionResponse?.SetUserAction(sender.Tag, "error");
                _telemetryUtility.SetDisplayResult(TelemetryUtils.DisplayResultType.Error);
                _telemetryUtility.CheckAndLogTelemetry(TelemetryUtils.MessageStatusType.Completed, sender.Tag, false,
                    true);
                _toastNotificationActionResponse?.Set();
            }
        }

        /// <summary>
        /// Maps the protocol through GetPWAUrlForCurrentUdsEnv for the configured API base, turns
        /// '$' back into '&amp;', and starts it with shell execution. On success the action id
        /// becomes the user action and LCP value, and telemetry logs the supplied display result.
        /// If starting throws, 'error' with reason 'invalid protocol' is stored and Error is
        /// logged. NotifyLCP is left to the caller.
        /// </summary>
        private void ProcessProtocolFromAction(
            string argumentProtocol,
            Message message,
            TelemetryUtils.DisplayResultType telemetryFinalResultType,
            string actionId,
            string actionType)
        {
            string messageId = message.Id.ToString();
            string protocolToBeUsed = Utils.Utils
                .GetPWAUrlForCurrentUdsEnv(argumentProtocol, _apiBaseUri).Replace("$", "&");
            PluginHostSingleton.LogDebug("HandleToastActivated : received protocol " + protocolToBeUsed,
                "ProcessProtocolFromAction");
            try
            {
                System.Diagnostics.ProcessStartInfo startInfo =
                    new System.Diagnostics.ProcessStartInfo(protocolToBeUsed) { UseShellExecute = true };
                ShellLauncher.Start(startInfo);
                LogDebugAndSetAction(messageId, "Toast Shown", actionId);
                _lcpResponse.SetValue(messageId, actionId);
                _telemetryUtility.SetActionData(actionType, actionId);
                _telemetryUtility.SetDisplayResult(telemetryFinalResultType);
                _telemetryUtility.CheckAndLogTelemetry(TelemetryUtils.MessageStatusType.Completed, message, false,
                    true);
            }
            catch
            {
                LogDebugAndSetAction(messageId, "Protocol is not valid", "error");
                _lcpResponse.SetValue(messageId, "error");
                _lcpResponse.SetFailureReason(messageId, "invalid protocol");
                _telemetryUtility.SetDisplayResult(TelemetryUtils.DisplayResultType.Error);
                _telemetryUtility.CheckAndLogTelemetry(TelemetryUtils.MessageStatusType.Completed, message, false,
                    true);
            }
        }

        /// <summary>
        /// Explicit intents decide directly: 'decline' gives Dismissed and 'engaged' gives Engaged.
        /// Otherwise the toast's buttons decide: if some action carries the engaged intent, this
        /// activation was not that action, so Dismissed; if none does, any activation counts as
        /// Engaged. Example: a click on the body of a toast whose second button has
        /// actionIntent=engaged yields Dismissed.
        /// </summary>
        private TelemetryUtils.DisplayResultType GetTelemetryResultTypeDecision(XmlDocument toastContent, string actionIntent)
        {
            var containsEngagedIntent =
                DoesToastContainsRequiredIntent(toastContent, "engaged", out string argumentString);
            if (actionIntent == "decline")
            {
                return TelemetryUtils.DisplayResultType.Dismissed;
            }
            else if (actionIntent == "engaged")
            {
                return TelemetryUtils.DisplayResultType.Engaged;
            }
            else if (containsEngagedIntent)
            {
                return TelemetryUtils.DisplayResultType.Dismissed;
            }
            else
            {
                return TelemetryUtils.DisplayResultType.Engaged;
            }
        }

        /// <summary>
        /// Chooses the action id reported when a toast is dismissed. With more than one action it
        /// takes the decline action's arguments, or else the first action's arguments lacking the
        /// engaged intent, or "" when none qualify, and derives the id with GetActionId. With one
        /// action or none it uses the decline action if present and otherwise 'buttonIdCancel'.
        /// Example: buttons 'actionIntent=engaged&amp;actionId=yes' and 'actionId=no' give the id
        /// parsed from the second.
        /// </summary>
        private string GetActionForDeclineIntent(XmlDocument toastDocument)
        {
            if (GetToastButtonCount(toastDocument) > 1)
            {
                if (!DoesToastContainsRequiredIntent(toastDocument, "decline", out string argumentString))
                {
                    argumentString = GetArgumentsWithoutGivenIntent(toastDocument, "engaged");
                }

                var knownParams = new[] { "actionId", "actionIntent", "actionType", "protocol" };
                var arguments = Utils.Utils.ParseWithKnownVars(argumentString, knownParams);
                var actionId = GetActionId(arguments, argumentString);
                if (!string.IsNullOrEmpty(actionId))
                {
                    return actionId;
                }

                return "buttonIdCancel";
            }

            if (DoesToastContainsRequiredIntent(toastDocument, "decline", out string argumentStringForDecline))
            {
                var knownParams = new[] { "actionId", "actionIntent", "actionType", "protocol" };
                var arguments = Utils.Utils.ParseWithKnownVars(argumentStringForDecline, knownParams);
                var actionId = GetActionId(arguments, argumentStringForDecline);
                if (!string.IsNullOrEmpty(actionId))
                {
                    return actionId;
                }

                return "buttonIdCancel";
            }

            return "buttonIdCancel";
        }

        /// <summary>
        /// Stores action as the user action for messageId and only then signals the shared wait
        /// handle, so whatever waits on the handle finds the action already in place. Either
        /// collaborator may be null and is then skipped.
        /// </summary>
        private void LogDebugAndSetAction(string messageId, string message, string action)
        {
            PluginHostSingleton.LogDebug(message, "LogDebugAndSetAction");
            PluginHostSingleton.LogDebug("Setting " + action + " user action for message " + message,
                "LogDebugAndSetAction");
            _userActionResponse?.SetUserAction(messageId, action);
            _toastNotificationActionResponse?.Set();
        }

        /// <summary>
        /// Failure handler: clears the showing flag, logs Error telemetry as completed, then
        /// records 'error' as the user action, which releases the wait handle.
        /// </summary>
        private void HandleToastFailed(ToastNotification sender, ToastFailedEventArgs args)
        {
            _currentToastState.SetIsShowingMessage(sender.Tag, false);

            PluginHostSingleton.LogDebug("Toast with ID: " + sender.Tag + ", " +
                                         "Windows Failed to raise a toast notification. " +
                                         "ex:" + args.ErrorCode,
                "HandleToastFailed");

            _telemetryUtility.SetDisplayResult(TelemetryUtils.DisplayResultType.Error);
            _telemetryUtility.CheckAndLogTelemetry(TelemetryUtils.MessageStatusType.Completed, sender.Tag, false,
                true);

            LogDebugAndSetAction(sender.Tag, "Toast failed", "error");
        }

        /// <summary>
        /// Collects the inner text of every text element in document order, so the first entry is
        /// the toast's first text line; a null document gives an empty list.
        /// </summary>
        private List<string> GetAllTextsInToast(XmlDocument toastXmlDocument)
        {
            if (toastXmlDocument == null)
            {
                return new List<string>();
            }

            List<string> textListInToast = new List<string>();
            var elements = toastXmlDocument.GetElementsByTagName("text");
            foreach (var element in elements)
            {
                textListInToast.Add(element.InnerText);
            }

            return textListInToast;
        }

        /// <summary>
        /// Quick check before any parsing: true when the raw launch string or any action's raw
        /// arguments contain the marker string anywhere. GetProtocolBasedOnPriority returns ""
        /// early when this is false.
        /// </summary>
        private bool HasVantageProtocol(string launchArguments, List<string> argumentsFromActionButtons)
        {
            if (!string.IsNullOrEmpty(launchArguments) && launchArguments.Contains("evritra-vantage3"))
            {
                return true;
            }

            return argumentsFromActionButtons.Any(args =>
                !string.IsNullOrEmpty(args) && args.Contains("evritra-vantage3"));
        }

        /// <summary>
        /// Exact, case-sensitive match on actionIntent: 'engaged' counts and 'decline' does not.
        /// Any other or missing intent counts only when no action on the toast carries the engaged
        /// intent, which matches GetTelemetryResultTypeDecision's Engaged outcome.
        /// </summary>
        private bool HasEngagedActionIntent(Dictionary<string, string> arguments, XmlDocument toastXmlDocument)
        {
            if (arguments.ContainsKey("actionIntent") && arguments["actionIntent"] == "engaged")
            {
                return true;
            }

            if (arguments.ContainsKey("actionIntent") && arguments["actionIntent"] == "decline")
            {
                return false;
            }

            return !DoesToastContainsRequiredIntent(toastXmlDocument, "engaged", out var argumentString);
        }

        /// <summary>
        /// Picks one protocol in four passes that stop at the first hit: the launch arguments with
        /// an engaged intent, each action with an engaged intent in document order, the launch
        /// arguments with any intent, then any action. A candidate needs actionType exactly
        /// 'protocol' and a non-empty protocol containing the marker; the value is returned as
        /// parsed, still using '$'. Example: a body without intent plus a qualifying 'engaged'
        /// button returns the button's protocol, since the launch fails HasEngagedActionIntent once
        /// an engaged button exists.
        /// </summary>
        private string GetProtocolBasedOnPriority(XmlDocument toastXmlDocument)
        {
            if (toastXmlDocument == null)
            {
                PluginHostSingleton.LogDebug(
                    "Toast XML document is null, returning empty protocol",
                    "GetProtocolBasedOnPriority");
                return "";
            }

            string launchArguments = toastXmlDocument.DocumentElement.GetAttribute("launch");
            var toastElements = toastXmlDocument.GetElementsByTagName("action");
            List<string> argumentStringsFromActionButtons = new List<string>();

            foreach (var element in toastElements)
            {
                XmlElement xmlElement = (XmlElement)element;
                if (xmlElement.Attributes != null && !string.IsNullOrEmpty(xmlElement.GetAttribute("arguments")))
                {
                    argumentStringsFromActionButtons.Add(xmlElement.GetAttribute("arguments"));
                }
            }

            if (!HasVantageProtocol(launchArguments, argumentStringsFromActionButtons))
            {
                PluginHostSingleton.LogDebug("Toast does not have vantage protocol",
                    "GetProtocolBasedOnPriority");
                return "";
            }

            // Parsed even when the launch string is empty; each later use first checks that the
            // raw string is non-empty.
            var launchArgsDict =
                Utils.Utils.ParseWithKnownVars(launchArguments, _knownParams);

            if (!string.IsNullOrEmpty(launchArguments) &&
                HasEngagedActionIntent(launchArgsDict, toastXmlDocument) &&
                launchArgsDict.ContainsKey("actionType") &&
                launchArgsDict["actionType"] == "protocol" &&
                launchArgsDict.ContainsKey("protocol") &&
                !string.IsNullOrEmpty(launchArgsDict["protocol"]) &&
                launchArgsDict["protocol"].Contains("evritra-vantage3"))
            {
                PluginHostSingleton.LogDebug(
                    $"Found vantage protocol in launch argument with engaged intent: {launchArgsDict["protocol"]}",
                    "GetProtocolBasedOnPriority");
                return launchArgsDict["protocol"];
            }

            foreach (var argumentStringFromActionButton in argumentStringsFromActionButtons)
            {
                if (!string.IsNullOrEmpty(argumentStringFromActionButton) &&
                    argumentStringFromActionButton.Contains("evritra-vantage3"))
                {
                    var actionButtonArgsDict =
                        Utils.Utils.ParseWithKnownVars(argumentStringFromActionButton, _knownParams);

                    if (HasEngagedActionIntent(actionButtonArgsDict, toastXmlDocument) &&
                        actionButtonArgsDict.ContainsKey("actionType") &&
                        actionButtonArgsDict["actionType"] == "protocol" &&
                        actionButtonArgsDict.ContainsKey("protocol") &&
                        !string.IsNullOrEmpty(actionButtonArgsDict["protocol"]) &&
                        actionButtonArgsDict["protocol"].Contains("evritra-vantage3"))
                    {
                        PluginHostSingleton.LogDebug(
                            $"Found vantage protocol in action argument with engaged intent: {actionButtonArgsDict["protocol"]}",
                            "GetProtocolBasedOnPriority");
                        return actionButtonArgsDict["protocol"];
                    }
                }
            }

            if (!string.IsNullOrEmpty(launchArguments) &&
                launchArgsDict.ContainsKey("actionType") &&
                launchArgsDict["actionType"] == "protocol" &&
                launchArgsDict.ContainsKey("protocol") &&
                !string.IsNullOrEmpty(launchArgsDict["protocol"]) &&
                launchArgsDict["protocol"].Contains("evritra-vantage3"))
            {
                PluginHostSingleton.LogDebug(
                    $"Found vantage protocol in launch argument without engaged intent: {launchArgsDict["protocol"]}",
                    "GetProtocolBasedOnPriority");
                return launchArgsDict["protocol"];
            }

            foreach (var argumentStringFromActionButton in argumentStringsFromActionButtons)
            {
                if (!string.IsNullOrEmpty(argumentStringFromActionButton) &&
                    argumentStringFromActionButton.Contains("evritra-vantage3"))
                {
                    var actionButtonArgsDict =
                        Utils.Utils.ParseWithKnownVars(argumentStringFromActionButton, _knownParams);

                    if (actionButtonArgsDict.ContainsKey("actionType") &&
                        actionButtonArgsDict["actionType"] == "protocol" &&
                        actionButtonArgsDict.ContainsKey("protocol") &&
                        !string.IsNullOrEmpty(actionButtonArgsDict["protocol"]) &&
                        actionButtonArgsDict["protocol"].Contains("evritra-vantage3"))
                    {
                        PluginHostSingleton.LogDebug(
                            $"Found vantage protocol in action argument without engaged intent: {actionButtonArgsDict["protocol"]}",
                            "GetProtocolBasedOnPriority");
                        return actionButtonArgsDict["protocol"];
                    }
                }
            }

            PluginHostSingleton.LogDebug("No protocol found for vantage",
                "GetProtocolBasedOnPriority");
            return "";
        }

        /// <summary>
        /// Passes a timed-out toast to GMAMsgCenter.SendNotificationToVantage only when
        /// IsVantageInstalled is true, the digest still holds the message, its category is
        /// 'promotional' (ignoring case), a qualifying protocol exists and the toast has text. Any
        /// exception after the digest lookup is logged and stops the forwarding.
        /// </summary>
        private void SendApplicableMessageToVantage(string messageId, XmlDocument toastXmlDocument)
        {
            if (!MessagingRegistryManager.IsVantageInstalled())
            {
                PluginHostSingleton.LogInfo(
                    "Vantage is not installed. Not sending the message to vantage",
                    "SendApplicableMessageToVantage");
                return;
            }

            var messageFromDigest = _digestManager.FindMessage(messageId);
            if (messageFromDigest == null)
            {
                return;
            }

            try
            {
                if (!string.Equals(messageFromDigest.Category, "promotional",
                        StringComparison.CurrentCultureIgnoreCase))
                {
                    PluginHostSingleton.LogDebug(
                        "Message category is not promotional, not sending the message to Vantage",
                        "SendApplicableMessageToVantage");
                    return;
                }

                PluginHostSingleton.LogDebug(
                    "Sending the message to Vantage",
                    "SendApplicableMessageToVantage");

                string protocol = GetProtocolBasedOnPriority(toastXmlDocument);
                if (string.IsNullOrEmpty(protocol))
                {
                    PluginHostSingleton.LogDebug(
                        "Toast didn't meet requirements to push to VMC",
                        "SendApplicableMessageToVantage");
                    return;
                }

                List<string> allTextsOnToast = GetAllTextsInToast(toastXmlDocument);
                if (allTextsOnToast == null || allTextsOnToast.Count < 1)
                {
                    PluginHostSingleton.LogDebug(
                        "Found no texts in the toast",
                        "SendApplicableMessageToVantage");
                    return;
                }

                // The first text becomes the header and the rest become the content. Example:
                // texts 'Title', 'Line A', 'Line B' send header 'Title' and content 'Line A\nLine
                // B'.
                string header = allTextsOnToast[0];
                allTextsOnToast.RemoveAt(0);
                string content = string.Join("\n", allTextsOnToast);

                GMAMsgCenter.SendNotificationToVantage(messageFromDigest.Id, header, content, protocol);
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogError($"Error sending notification to Vantage: {ex.Message}",
                    "SendApplicableMessageToVantage");
            }
        }

        /// <summary>
        /// Looks for a toast with exactly this tag in the app's notification history; since Tag is
        /// the message id, this tells whether the message still sits in the tray.
        /// </summary>
        private bool IsToastPresentInTray(string toastId)
        {
            var tray = ToastNotificationManagerCompat.History.GetHistory();
            return tray.Any<ToastNotification>(t => toastId == t.Tag);
        }

        /// <summary>
        /// Dismissal handler, branching on the reason. TimedOut means the toast moved to the tray
        /// unanswered, and only SendApplicableMessageToVantage runs, with no user action or LCP
        /// notify. UserCanceled while the toast is still in history is logged only. Any other
        /// dismissal closes the message, either as Timeout with 'buttonIdNone' once the expiration
        /// has passed or as Dismissed with the action from GetActionForDeclineIntent, and then
        /// calls NotifyLCP.
        /// </summary>
        private void HandleToastDismissed(ToastNotification sender, ToastDismissedEventArgs args)
        {
            string messageId = sender.Tag;
            _currentToastState.SetIsShowingMessage(messageId, false);
            if (args.Reason == ToastDismissalReason.TimedOut)
            {
                PluginHostSingleton.LogDebug(
                    "User not interacted with toast: " + messageId,
                    "HandleToastDismissed");
                PluginHostSingleton.LogDebug("Toast with ID: " + messageId + " moved to notification tray",
                    "HandleToastDismissed");
                SendApplicableMessageToVantage(messageId, sender.Content);
            }
            else if (args.Reason == ToastDismissalReason.UserCanceled && IsToastPresentInTray(messageId))
            {
                // Based on toast behavior (dependent on action center notification setting), the dismissal may come with a reason as userCanceled and also as moved to tray
                PluginHostSingleton.LogDebug(
                    "User clicked on X for toast: " + messageId,
                    "HandleToastDismissed");
                PluginHostSingleton.LogDebug("Toast with ID: " + messageId + " moved to notification tray",
                    "HandleToastDismissed");
            }
            else
            {
                var messageFromDigest = _digestManager.FindMessage(messageId);
                // Handle TIMEOUT case
                if (args.Reason == ToastDismissalReason.UserCanceled && sender.ExpirationTime < DateTime.Now)
                {
                    PluginHostSingleton.LogDebug("Toast with ID: " + messageId + " Completion Result : TIMEOUT",
                        "HandleToastDismissed");
                    _telemetryUtility.SetDisplayResult(TelemetryUtils.DisplayResultType.Timeout);
                    _telemetryUtility.CheckAndLogTelemetry(TelemetryUtils.MessageStatusType.Completed, messageId,
                        false, true);
                    LogDebugAndSetAction(messageId, "Toast dismissed", "buttonIdNone");
                    _lcpResponse.SetValue(messageFromDigest?.Id.ToString(), "buttonIdNone");
                }
                else
                {
                    // Handle DISMISSAL case
                    PluginHostSingleton.LogDebug("Toast with ID: " + messageId + " Completion Result : Dismissed",
                        "HandleToastDismissed");
                    _telemetryUtility.SetDisplayResult(TelemetryUtils.DisplayResultType.Dismissed);
                    _telemetryUtility.CheckAndLogTelemetry(TelemetryUtils.MessageStatusType.Completed, messageId, false,
                        true);
                    // A dismissal is reported as the toast's decline-like action, so the result
                    // matches the one that button would produce.
                    var actionForDeclineIntent = GetActionForDeclineIntent(sender.Content);
                    LogDebugAndSetAction(messageId, "Toast dismissed", actionForDeclineIntent);
                    _lcpResponse.SetValue(messageFromDigest?.Id.ToString(), actionForDeclineIntent);
                }

                PluginHostSingleton.LogDebug("Toast with ID: " + messageId + " removed from notification tray",
                    "HandleToastDismissed");
                _lcpResponse.NotifyLCP(messageFromDigest?.Id.ToString(), messageFromDigest?.GetVisualVariant()?.NotifyWithMqtt ?? false);
            }
        }

        /// <summary>
        /// Builds the toast, logs Queued telemetry and clears the LCP failure reason. It then sets
        /// expiry to now plus the span and removal on reboot, subscribes the three handlers and
        /// marks the message as showing before handing the toast to the compat notifier. A null
        /// build logs Error with Queued telemetry and returns false, and an exception is logged and
        /// returns false. Example: a 60-second span shown at 10:00:00 expires at 10:01:00.
        /// </summary>
        public async Task<bool> ShowToast(Message message, TimeSpan toastExpirationTime, VisualVariant visualVariant)
        {
            try
            {
                ToastNotification toast = await BuildToast(message, visualVariant);
                if (toast != null)
                {
                    _telemetryUtility.CheckAndLogTelemetry(TelemetryUtils.MessageStatusType.Queued,
                        message, false, false);
                    _lcpResponse.SetFailureReason(message.Id.ToString(), "");
                    toast.ExpirationTime = DateTime.Now.AddSeconds(toastExpirationTime.TotalSeconds);
                    toast.ExpiresOnReboot = true;
                    toast.Dismissed += HandleToastDismissed;
                    toast.Activated += HandleToastActivated;
                    toast.Failed += HandleToastFailed;
                    // Set before Show, so a dismissal or failure raised right after showing clears
                    // a flag that is already set instead of being overwritten by this assignment.
                    _currentToastState.MessageId = message.Id.ToString();
                    _currentToastState.SetIsShowingMessage(_currentToastState.MessageId, true);
                    // Use Microsoft.Toolkit CreateToastNotifier API. Helps to build localised toast template and provides vpack support. 
                    ToastNotificationManagerCompat.CreateToastNotifier().Show(toast);
                    var displayTime = DateTime.Now;
                    PluginHostSingleton.LogDebug(
                        "Toast Display Time: "
                        + displayTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                        "ShowToast");
                    // Now plus span is computed again for the log, so the logged expiry can differ
                    // slightly from the value set above.
                    PluginHostSingleton.LogDebug(
                        "Calculated Expiration Time : " + DateTime.Now
                        .AddSeconds(toastExpirationTime.TotalSeconds)
                        .ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), "ShowToast");
                    return true;
                }
                else
                {
                    _telemetryUtility.SetDisplayResult(TelemetryUtils.DisplayResultType.Error);
                    _telemetryUtility.CheckAndLogTelemetry(TelemetryUtils.MessageStatusType.Queued,
                        message, false, true);
                    return false;
                }
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogError($"Failure during toast building: {ex.Message}", "ShowToast");
                return false;
            }
        }

        /// <summary>
        /// Entry point for one message. It records requestId for LCP, converts the variant's
        /// Expiration with 60 seconds as the fallback passed to TryConvertToTimeSpan, and calls
        /// ShowToast. On success it updates the displayed count, passing onDemand, and logs
        /// Displayed telemetry; on failure it stores 'error' and signals the wait handle. A null
        /// variant makes BuildToast fail inside its try and return null, so it ends on the failure
        /// path.
        /// </summary>
        public async Task Show(Message message, string requestId, string data, bool onDemand)
        {
            _lcpResponse.SetActionParam(message.Id.ToString(), requestId);
            VisualVariant visualVariant = message.GetVisualVariant();
            TimeSpan expirationTime = Utils.Utils.TryConvertToTimeSpan(
                visualVariant?.Expiration,
                TimeSpan.FromSeconds(60),
                "expirationFromDigest");

            if (await ShowToast(message, expirationTime, visualVariant))
            {
                if (visualVariant != null)
                {
                    PluginHostSingleton.LogDebug($"Selected Visual Variant: {visualVariant.Id}", nameof(Show));
                }

                UtilityProvider.Instance.Get<IMessageHistoryProvider>().UpdateToastDisplayedCount(message, onDemand);
                _telemetryUtility.CheckAndLogTelemetry(TelemetryUtils.MessageStatusType.Displayed, message, false,
                    false);
            }
            else
            {
                PluginHostSingleton.LogError(
                    "Toast failed to display. Setting error user action for: " + message.Id,
                    "Show");
                _userActionResponse?.SetUserAction(message.Id.ToString(), "error");
                _toastNotificationActionResponse?.Set();
            }
        }

        /// <summary>
        /// A toast is not taken off the screen on request: one that the toast state holds as
        /// showing, or that the notification history still keeps, answers "cannot be closed";
        /// any other id answers "not found". A payload that is no JSON gives "".
        /// </summary>
        public string HideMessage(string data)
        {
            string sendResponse = "";
            try
            {
                // The payload must parse as a JSON object. Its 'message_id' is compared with the
                // state ignoring case, while the history lookup matches the tag exactly.
                string hideMsgId = (string)Newtonsoft.Json.Linq.JObject.Parse(data)["message_id"];
                PluginHostSingleton.LogDebug("Hide : " + hideMsgId, "HideMessage");
                bool isShowing = _currentToastState.IsShowingMessage &&
                                 string.Equals(_currentToastState.MessageId, hideMsgId, StringComparison.OrdinalIgnoreCase);
                if (isShowing || IsToastPresentInTray(hideMsgId))
                {
                    sendResponse = "{\"action\": \"cannot be closed\"}";
                    PluginHostSingleton.LogDebug(hideMsgId + " is shown as a toast and cannot be closed", "HideMessage");
                }
                else
                {
                    sendResponse = "{\"action\": \"not found\"}";
                    PluginHostSingleton.LogDebug("Message id sent is not being displayed as toast: " + hideMsgId, "HideMessage");
                }
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogDebug("HideMessage::Exception: " + ex.Message, "HideMessage");
            }

            return sendResponse;
        }

        /// <summary>
        /// Reads the shared MessageState flag, which ShowToast sets and the activation, failure and
        /// dismissal handlers clear.
        /// </summary>
        public bool IsShowingMessage()
        {
            return _currentToastState.IsShowingMessage;
        }
    }
}
