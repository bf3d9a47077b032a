/*
 * Shows a message as a modal popup toast, blocks until the toast closes, and then turns the
 * outcome (a clicked button, a hide, a timeout or an exception) into a stored user action, an LCP
 * response value, telemetry and, for async requests, a reply to the sender. Show registers each
 * open toast in a case-insensitive map keyed by message id, so HideMessage, called separately, can
 * find and close it; the entry is removed once the outcome is handled. A MessageState object holds
 * the showing flag, which Show sets before display and clears in its finally block. The
 * caller-supplied reset event is set whenever an outcome is recorded and reset again after an
 * async reply is sent.
 */
using Evritra.MessagingPlugin.DigestHandler;
using Evritra.MessagingPlugin.Providers;
using Evritra.MessagingPlugin.ResponseManagers;
using Evritra.MessagingPlugin.Telemetry;
using Evritra.MessagingPlugin.Utils;
using Newtonsoft.Json.Linq;
using PluginUtilities;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Message = Evritra.MessagingPlugin.DigestHandler.Message;

namespace Evritra.MessagingPlugin.Notification
{
    public class PopupMessageNotification : IPopupNotification
    {
        /// <summary>
        /// Shared with every ToastBuilder this class creates; Show and
        /// ProcessUserActionsInteractions set it when an outcome is recorded, and the async reply
        /// paths reset it.
        /// </summary>
        private readonly ManualResetEvent _toastNotificationActionResponse;
        /// <summary>
        /// Keys ignore case, so HideMessage finds "ABC" when Show registered "abc"; AddOrUpdate in
        /// Show replaces any toast already stored under the same id.
        /// </summary>
        private readonly ConcurrentDictionary<string, ToastBuilder> _popUpBeingShown =
            new ConcurrentDictionary<string, ToastBuilder>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Created privately in the constructor, so IsShowingMessage and the show-slot methods only
        /// reflect popups that went through this instance.
        /// </summary>
        private readonly MessageState _currentPopupState;
        private readonly LcpResponse _lcpResponse;
        private readonly UserActionResponse _userActionResponse;
        /// <summary>
        /// lcpResponse is dereferenced without null checks, so it must not be null; resetEvent and
        /// userActionResponse are only used through null-conditional calls and may be null.
        /// </summary>
        public PopupMessageNotification(ManualResetEvent resetEvent, LcpResponse lcpResponse, UserActionResponse userActionResponse)
        {
            _currentPopupState = new MessageState();
            _toastNotificationActionResponse = resetEvent;
            _lcpResponse = lcpResponse;
            _userActionResponse = userActionResponse;
        }
        public bool IsShowingMessage()
        {
            return _currentPopupState.IsShowingMessage;
        }

        /// <summary>
        /// Both show-slot methods forward to the private MessageState, so their rules for which id
        /// owns the slot come from that class.
        /// </summary>
        public bool TryAcquireShowSlot(string messageId)
        {
            return _currentPopupState.TryAcquireShowSlot(messageId);
        }

        public void ReleaseShowSlot(string messageId)
        {
            _currentPopupState.ReleaseShowSlot(messageId);
        }

        /// <summary>
        /// Returns true only when the JSON has non-empty "sender_id" and "sender_name"; on an empty
        /// payload, a missing or empty field, or bad JSON it writes the fixed default id and name
        /// into both refs and returns false. Example: {"sender_id":"a"} gives the defaults for
        /// both, not "a". Show ignores the return value and uses the refs.
        /// </summary>
        internal bool GetSenderInfo(string data, ref string senderId, ref string senderName)
        {
            try
            {
                if (string.IsNullOrEmpty(data))
                {
                    senderId = "0F9C839C-B366-47FC-9251-97B675DC39BB";
                    senderName = "UDC";
                    PluginHostSingleton.LogDebug("command payload is empty. setting default udc id");
                    return false;
                }
                // A parse failure lands in the catch below, which fills the same default pair.
                var jsonObj = JObject.Parse(data);
                senderId = (string)jsonObj["sender_id"];
                senderName = (string)jsonObj["sender_name"];
                if (string.IsNullOrEmpty(senderId) || string.IsNullOrEmpty(senderName))
                {
                    senderId = "0F9C839C-B366-47FC-9251-97B675DC39BB";
                    senderName = "UDC";
                    PluginHostSingleton.LogDebug("senderId or senderName is not provided, adding default udc id");
                    return false;
                }
                return true;
            }
            catch (System.Exception ex)
            {
                senderId = "0F9C839C-B366-47FC-9251-97B675DC39BB";
                senderName = "UDC";
                PluginHostSingleton.LogDebug("GetSenderInfo::Exception: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Picks the action of the button the user clicked, records it as the LCP value for msgId,
        /// and returns an argument string for ProcessUserActionsInteractions, or an empty string
        /// when no button matched.
        /// </summary>
        private string GetInteractionsArguments(
                ref ToastBuilder toastBuilder,
                string msgId,
                VisualVariant visualVariant
            )
        {
            string id = "";
            string application = "";
            string application_param = "";
            string arguments_data = "";
            string userActionArguments = "";

            // A button counts only when the variant's action equals the toast's button id and the
            // recorded user action is that same button. Example: Button1Action "ok", firstButtonId
            // "ok", first button clicked gives id "ok".
            if (visualVariant.Button1Action == toastBuilder.firstButtonId && toastBuilder._userAction == ToastBuilder.UserAction.FristButtonClicked)
            {
                id = visualVariant.Button1Action;
                PluginHostSingleton.LogDebug("button 1 Action: " + id);
            }

            // Since _userAction holds a single value, at most one of the two checks can match.
            if (visualVariant.Button2Action == toastBuilder.secondButtonId && toastBuilder._userAction == ToastBuilder.UserAction.SecondButtonClicked)
            {
                id = visualVariant.Button2Action;
                PluginHostSingleton.LogDebug("button 2 Action: " + id);
            }
            // Runs for every outcome that reaches this method, so a hide or timeout first stores
            // "" with an empty failure reason; the timeout path in Show later overwrites it with
            // "buttonIdNone".
            _lcpResponse.SetValue(msgId, id);
            _lcpResponse.SetFailureReason(msgId, "");
            // The application and parameter locals stay empty in this method, so in practice the
            // string is built exactly when a button matched.
            if (!string.IsNullOrEmpty(id) || !string.IsNullOrEmpty(application) ||
                !string.IsNullOrEmpty(application_param) || !string.IsNullOrEmpty(arguments_data))
            {
                // Example: id "ok" gives "id=ok;action=ok;application=;param=;", to which Show
                // appends its templateId and requestId pair.
                userActionArguments = "id=" + id + ";action=" + id + ";application=" + application + ";param=" + application_param + ";";
            }
            PluginHostSingleton.LogDebug("Action: " + id);
            PluginHostSingleton.LogDebug("arguments: " + userActionArguments);
            return userActionArguments;
        }

        /// <summary>
        /// True only when "async" (or, when that is missing or empty, "isAsync") equals "true"
        /// ignoring case, as OnDemandMessageProcessor.ParseRequest reads it. An empty payload, a
        /// missing field, any other value or bad JSON all give false.
        /// </summary>
        public bool IsAsyncRequest(string data)
        {
            try
            {
                if (string.IsNullOrEmpty(data))
                {
                    PluginHostSingleton.LogDebug("command payload is empty.");
                    return false;
                }
                var jsonObj = JObject.Parse(data);
                string isAsync = (string)jsonObj["async"];
                if (string.IsNullOrEmpty(isAsync))
                {
                    isAsync = (string)jsonObj["isAsync"];
                }
                if (string.IsNullOrEmpty(isAsync))
                {
                    PluginHostSingleton.LogDebug("isAsync is not provided :");
                    return false;
                }
                if (isAsync.ToLower() == "true")
                    return true;
            }
            catch (System.Exception ex)
            {
                PluginHostSingleton.LogDebug("IsAsyncRequest::Exception: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Splits the semicolon-separated arguments into a key/value map, stores the "id" value as
        /// the user action for the message, then signals the shared event.
        /// </summary>
        private void ProcessUserActionsInteractions(string args, string messageId)
        {
            Dictionary<string, string> argumentDict = Utils.Utils.SplitArguments(args, ';');

            if (argumentDict.ContainsKey("id"))
            {
                PluginHostSingleton.LogDebug("Setting " + argumentDict["id"] + " user action for: " + messageId);
                _userActionResponse?.SetUserAction(messageId, argumentDict["id"].ToString());
            }
            else
            {
                PluginHostSingleton.LogDebug("processUserActionsInteractions : id not present in args passed");
            }

            // Signalled after SetUserAction, so a thread released by the event can already read
            // the stored action.
            _toastNotificationActionResponse?.Set();

            if (argumentDict.ContainsKey("templateId"))
            {
                // When the digest manager or the message is not found, the category falls back to
                // empty and the revocable category list to an empty list, and the count lookup
                // below still runs with those.
                DigestManager digestManager = UtilityProvider.Instance?.Get<DigestManager>();
                Message messageDetails = digestManager?.FindMessage(argumentDict["templateId"], null);
                string messageCategory = messageDetails?.Category ?? string.Empty;
                List<string> revokableCategoryIds = messageDetails?.Criteria.Associations.OnlyShowAfterRevokedInVantage ?? new List<string>();

                // It is possible that we are trying to read data from Digest before it has been loaded
                // It should be rare enough that we don't wait for it to be loaded
                int totalDisplayCount = UtilityProvider.Instance?.Get<IMessageHistoryProvider>()?.GetToastDisplayCount(argumentDict["templateId"], messageCategory, revokableCategoryIds) ?? 0;
                argumentDict["totalDisplayCount"] = totalDisplayCount.ToString();
            }
            else
            {
                PluginHostSingleton.LogDebug("processUserActionsInteractions : templateId not present in args passed");
            }
        }

        /// <summary>
        /// Runs synchronously on the calling thread: ShowDialog blocks until the toast closes, and
        /// the returned task is already complete.
        /// </summary>
        public Task Show(Message message, string requestId, string data, bool onDemand)
        {
            try
            {
                PluginHostSingleton.LogDebug("ShowPopupDialogToast called");

                TelemetryUtils telemetryUtils = UtilityProvider.Instance?.Get<TelemetryUtils>();

                // Queued is logged before the toast is built; Displayed and Completed follow only
                // after the dialog has closed.
                telemetryUtils?.CheckAndLogTelemetry(TelemetryUtils.MessageStatusType.Queued, message);

                ToastBuilder toastBuilder = new ToastBuilder(_toastNotificationActionResponse);
                // The toast starts minimised; the Shown handler restores it and centres it in the
                // primary screen's working area. Example: working area 1920x1040 and form 400x200
                // give location (760, 420).
                toastBuilder.WindowState = FormWindowState.Minimized;

                //Resolve the chances of Popup not coming in Central / Active screen because of OOBE
                toastBuilder.Shown += (sender, e) =>
                {
                    (sender as Form).WindowState = FormWindowState.Normal;

                    var primaryScreen = Screen.PrimaryScreen;
                    // With no primary screen the window is still restored to Normal but keeps its
                    // default location.
                    if (primaryScreen != null)
                    {
                        (sender as Form).Location = new Point(
                            (primaryScreen.WorkingArea.Width - (sender as Form).Width) / 2,
                            (primaryScreen.WorkingArea.Height - (sender as Form).Height) / 2);
                    }
                };

                // State and registration happen before ShowDialog, so IsShowingMessage and
                // HideMessage see this popup for as long as the dialog is open.
                _currentPopupState.MessageId = message.Id.ToString();
                _currentPopupState.SetIsShowingMessage(_currentPopupState.MessageId, true);
                _popUpBeingShown.AddOrUpdate(message.Id.ToString(), toastBuilder, (key, oldValue) => toastBuilder);
                PluginHostSingleton.LogDebug($"Added {message.Id} to active toast");

                VisualVariant selectedVisualVariant = message.GetVisualVariant();
                if (selectedVisualVariant != null)
                {
                    PluginHostSingleton.LogDebug($"Selected Visual Variant: {selectedVisualVariant.Id}");
                }
                // Without a selected visual variant, an empty variant id is passed.
                toastBuilder.populateTemplateData(message, data, selectedVisualVariant?.Id.ToString() ?? string.Empty);
                toastBuilder.ShowDialog();
                toastBuilder.Focus();
                // The closed form is released here; below only its fields are read.
                toastBuilder.Dispose();

                // Example: message id 42 and request "abc" give "templateId=42;requestId=abc"; an
                // empty request id gives "templateId=42;requestId=" and nothing is recorded in the
                // LCP response.
                string actionParam;
                if (!string.IsNullOrEmpty(requestId))
                {
                    actionParam = $"templateId={message.Id};requestId={requestId}";
                    _lcpResponse.SetActionParam(message.Id.ToString(), requestId);
                }
                else
                {
                    actionParam = $"templateId={message.Id};requestId=";
                }

                // Do not update popup displayed count for onDemand toasts
                UtilityProvider.Instance?.Get<IMessageHistoryProvider>()?.UpdateToastDisplayedCount(message, onDemand);

                telemetryUtils?.CheckAndLogTelemetry(TelemetryUtils.MessageStatusType.Displayed, message);

                // Called on every non-exception path, so the LCP value and failure reason are
                // written before the branch below decides the outcome.
                string userActionArguments = GetInteractionsArguments(ref toastBuilder, message.Id.ToString(), selectedVisualVariant);

                // A non-empty result means a matching button was clicked; otherwise the recorded
                // user action decides between hide and timeout.
                if (!string.IsNullOrEmpty(userActionArguments))
                {
                    userActionArguments += actionParam;
                    PluginHostSingleton.LogDebug("userActionArguments: " + userActionArguments);

                    ProcessUserActionsInteractions(userActionArguments, message.Id.ToString());

                    // Publishing over MQTT depends on the variant's flag and is off when no
                    // variant was selected.
                    _lcpResponse.NotifyLCP(message.Id.ToString(), selectedVisualVariant?.NotifyWithMqtt ?? false);

                    telemetryUtils?.SetDisplayResult(TelemetryUtils.DisplayResultType.Engaged);
                    telemetryUtils?.CheckAndLogTelemetry(TelemetryUtils.MessageStatusType.Completed, message, isClearCache: true);

                    // For async requests the result goes back to the sender named in the payload,
                    // or to the default sender when none is given, and the shared event is then
                    // returned to unsignalled.
                    if (IsAsyncRequest(data))
                    {
                        string senderId = "", senderName = "";
                        GetSenderInfo(data, ref senderId, ref senderName);
                        string sendResponse = _userActionResponse?.BuildCommandResponse(message.Id.ToString()) ?? "";
                        PluginHostSingleton.SendToTarget("Receive-ShowMessageResult", sendResponse, senderId, senderName);
                        PluginHostSingleton.LogDebug("Sending async response:" + sendResponse + " to host " + senderId + " , " + senderName);
                        _toastNotificationActionResponse?.Reset();
                    }

                    _popUpBeingShown.TryRemove(message.Id.ToString(), out _);
                    PluginHostSingleton.LogDebug($"Removed {message.Id} to active toast");
                }
                else if (toastBuilder._userAction == ToastBuilder.UserAction.Hide)
                {
                    // Taking hide as no action and doing the handling here
                    PluginHostSingleton.LogDebug("Setting hide user action for " + message.Id.ToString());
                    _userActionResponse?.SetUserAction(message.Id.ToString(), "hide");

                    telemetryUtils?.SetDisplayResult(TelemetryUtils.DisplayResultType.Dismissed);
                    telemetryUtils?.CheckAndLogTelemetry(TelemetryUtils.MessageStatusType.Completed, message, isClearCache: true);

                    _toastNotificationActionResponse?.Set();

                    if (IsAsyncRequest(data))
                    {
                        string senderId = "", senderName = "";
                        GetSenderInfo(data, ref senderId, ref senderName);
                        string sendResponse = _userActionResponse?.BuildCommandResponse(message.Id.ToString()) ?? "";
                        PluginHostSingleton.SendToTarget("Receive-ShowMessageResult", sendResponse, senderId, senderName);
                        PluginHostSingleton.LogDebug("Sending async response:" + sendResponse + " to host " + senderId + " , " + senderName);
                        _toastNotificationActionResponse?.Reset();
                    }

                    _popUpBeingShown.TryRemove(message.Id.ToString(), out _);
                    PluginHostSingleton.LogDebug($"Removed {message.Id} to active toast");
                }
                else
                {
                    PluginHostSingleton.LogDebug($"User action for {message.Id} : buttonIdNone");
                    PluginHostSingleton.LogDebug($"Popup auto closed. status of {message.Id} : TIMEOUT");
                    Dictionary<string, string> timeoutArguments = new Dictionary<string, string>
                    {
                        { "id" , "buttonIdNone"},
                        { "requestId",  requestId}
                    };
                    PluginHostSingleton.LogDebug("Setting buttonIdNone user action for message: " + message.Id.ToString());
                    _userActionResponse?.SetUserAction(message.Id.ToString(), "buttonIdNone");
                    // The LCP value is read back from the stored user action, falling back to
                    // "buttonIdNone" when there is no user-action store.
                    _lcpResponse.SetValue(message.Id.ToString(), _userActionResponse?.GetUserAction(message.Id.ToString()) ?? "buttonIdNone");

                    telemetryUtils?.SetDisplayResult(TelemetryUtils.DisplayResultType.Timeout);
                    telemetryUtils?.CheckAndLogTelemetry(TelemetryUtils.MessageStatusType.Completed, message, isClearCache: true);

                    // The event is set before NotifyLCP, and for async requests the reply is built
                    // from the stored action before the event is reset.
                    _toastNotificationActionResponse?.Set();
                    _lcpResponse.NotifyLCP(message.Id.ToString(), selectedVisualVariant?.NotifyWithMqtt ?? false);
                    if (IsAsyncRequest(data))
                    {
                        string sendResponse = _userActionResponse?.BuildCommandResponse(message.Id.ToString()) ?? "";
                        string senderId = "", senderName = "";
                        GetSenderInfo(data, ref senderId, ref senderName);
                        PluginHostSingleton.SendToTarget("Receive-ShowMessageResult", sendResponse, senderId, senderName);
                        PluginHostSingleton.LogDebug("Sending async response:" + sendResponse + " to host " + senderId + " , " + senderName);
                        _toastNotificationActionResponse?.Reset();
                    }

                    _popUpBeingShown.TryRemove(message.Id.ToString(), out _);
                    PluginHostSingleton.LogDebug($"Removed {message.Id} to active toast");
                }
            }
            catch (System.Exception ex)
            {
                PluginHostSingleton.LogError("Exception while showing/interacting popup: " + ex.Message);
                _userActionResponse?.SetUserAction(message.Id.ToString(), "error");
                _toastNotificationActionResponse?.Set();
                if (IsAsyncRequest(data))
                {
                    string senderId = "", senderName = "";
                    GetSenderInfo(data, ref senderId, ref senderName);
                    PluginHostSingleton.SendToTarget("Receive-ShowMessageResult", _userActionResponse?.BuildCommandResponse(message.Id.ToString()) ?? "", senderId, senderName);
                    _toastNotificationActionResponse?.Reset();
                }
                _popUpBeingShown.TryRemove(message.Id.ToString(), out _);
            }
            finally
            {
                // Clears the showing flag by the message's own id on every path, including after
                // an exception.
                _currentPopupState.SetIsShowingMessage(message.Id.ToString(), false);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Closes the toast registered under the payload's "message_id" and returns {"action":
        /// "closed"}, or {"action": "not found"} when no toast has that id; bad JSON or a missing
        /// field is caught and gives an empty string.
        /// </summary>
        public string HideMessage(string data)
        {
            string sendResponse = "";
            try
            {
                string hideMsgId = JObject.Parse(data)["message_id"].Value<string>();
                PluginHostSingleton.LogDebug("Hide : " + hideMsgId + " ");

                // Only toasts registered by Show and not yet removed can be found, with the id
                // compared ignoring case.
                if (_popUpBeingShown.TryGetValue(hideMsgId, out ToastBuilder toastBuilder))
                {
                    PluginHostSingleton.LogDebug(hideMsgId + " is being displayed");
                    toastBuilder.HideMessage();
                    sendResponse = "{\"action\": \"closed\"}";
                    PluginHostSingleton.LogDebug(" Hiding message: " + hideMsgId);
                }
                else
                {
                    sendResponse = "{\"action\": \"not found\"}";
                    PluginHostSingleton.LogDebug("Message id sent is not being displayed as popup: " + hideMsgId);
                }
            }
            catch (System.Exception ex)
            {
                PluginHostSingleton.LogDebug("HideMessage::Exception: " + ex.Message);
            }

            return sendResponse;
        }
    }
}
