/*
 * Decides whether messaging telemetry may be sent, then builds and sends one record per message
 * status event. UpdateTelemetryParams must run first: it stores the config policy JSON and derives
 * the telemetry scope and enabled flag that both send paths check. Callers set the display result,
 * action data and not-display reason on the instance, then call CheckAndLogTelemetry or
 * LogTelemetryForMessage. These set the status, copy the cached values plus message details into a
 * MessagingActionItemData and hand it to the MessagingDataset logger. Passing the clear-cache flag
 * resets the cached values so they do not carry over to the next message.
 */
using Evritra.MessagingPlugin.DigestHandler;
using Evritra.MessagingPlugin.Providers;
using Evritra.MessagingPlugin.Utils;
using Evritra.PluginUtilities;
using PluginUtilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Evritra.MessagingPlugin.Applicability;
using MessagingDataset = Evritra.MessagingPlugin.Telemetry.MessagingDataset;

namespace Evritra.MessagingPlugin.Telemetry
{
    public class TelemetryUtils
    {
        /// <summary>
        /// Lifecycle statuses written to a record's status field as text by
        /// GetMessageStatusAsString; None, Enqueue and Failure have no case there and become an
        /// empty string.
        /// </summary>
        public enum MessageStatusType
        {
            None,
            Received,
            DateInPast,
            DateInFuture,
            NotApplicable,
            Applicable,
            BlockedByUser,
            NoVisual,
            Fulfilled,
            DelayedByPolicy,
            Queued,
            Displayed,
            Completed,
            Enqueue,
            Failure,
        };

        /// <summary>
        /// Status of the record being built; CheckAndLogTelemetry sets it just before logging and
        /// UpdateTelemetryData reads it.
        /// </summary>
        private MessageStatusType _messageStatus = MessageStatusType.None;

        /// <summary>
        /// Outcome of showing a message, turned into the record's displayResult text; None gives an
        /// empty string.
        /// </summary>
        public enum DisplayResultType
        {
            None,
            Dismissed,
            Engaged,
            Timeout,
            Error
        }

        private DisplayResultType _displayResult = DisplayResultType.None;

        /// <summary>
        /// Organization ids that mark a device as non-commercial when found, in any letter case, in
        /// the policy's device_subscription_list; see IsDeviceRegisteredToCommercial.
        /// </summary>
        public static readonly List<string> nonCommercialOrgIds = new List<string>
        {
            "c915fedc-aab3-4509-a588-9d8365f31079",
            "f1e571bf-4b98-4463-832a-eaadc56f4c9d"
        };

        public void SetMessageStatus(MessageStatusType messageStatus) => _messageStatus = messageStatus;

        /// <summary>
        /// Returns the member's name for each cased member. The same text is the key used to look
        /// up earlier records in the dataset, so changing a string here changes which prior records
        /// the one-time and last-status checks find.
        /// </summary>
        public string GetMessageStatusAsString(MessageStatusType messageStatusType)
        {
            switch (messageStatusType)
            {
                case MessageStatusType.Received:
                    return "Received";
                case MessageStatusType.DateInPast:
                    return "DateInPast";
                case MessageStatusType.DateInFuture:
                    return "DateInFuture";
                case MessageStatusType.NotApplicable:
                    return "NotApplicable";
                case MessageStatusType.Applicable:
                    return "Applicable";
                case MessageStatusType.BlockedByUser:
                    return "BlockedByUser";
                case MessageStatusType.NoVisual:
                    return "NoVisual";
                case MessageStatusType.Fulfilled:
                    return "Fulfilled";
                case MessageStatusType.DelayedByPolicy:
                    return "DelayedByPolicy";
                case MessageStatusType.Queued:
                    return "Queued";
                case MessageStatusType.Displayed:
                    return "Displayed";
                case MessageStatusType.Completed:
                    return "Completed";
                default:
                    return "";
            }
        }

        public void SetDisplayResult(DisplayResultType displayResult) => _displayResult = displayResult;

        /// <summary>
        /// Both values stay cached until the next record is built or the cache is cleared; they
        /// start as empty strings.
        /// </summary>
        public void SetActionData(string actionType, string actionId)
        {
            _actionType = actionType;
            _actionId = actionId;
        }

        public string GetDisplayResultAsString()
        {
            switch (this._displayResult)
            {
                case DisplayResultType.Dismissed:
                    return "Dismissed";
                case DisplayResultType.Engaged:
                    return "Engaged";
                case DisplayResultType.Timeout:
                    return "Timeout";
                case DisplayResultType.Error:
                    return "Error";
                default:
                    return "";
            }
        }

        /// <summary>
        /// String values written to the record's notDisplayReason field; the dotted names nest the
        /// association reasons under associations.
        /// </summary>
        public static class NotDisplayReason
        {
            public const string None = "none";
            public const string BaseFilter = "baseFilter";
            public const string CustomFilter = "customFilter";
            public const string SchemaVersion = "schemaVersion";
            public const string SupportedGeos = "supportedGeos";
            public const string SupportedLangs = "supportedLangs";
            public const string TriggerNotMatched = "triggerNotMatched";
            public const string Associations = "associations";
            public const string AssociationsAvoidIfShownMessage = "associations.avoidIfShownMessage";
            public const string AssociationsOnlyShowAfterMessageFulfilled = "associations.onlyShowAfterMessageFulfilled";
            public const string AssociationsOnlyShowAfterRevokedInVantage = "associations.onlyShowAfterRevokedInVantage";
            public const string FulfilledByVantage = "fulfilledByVantage";
            public const string GlobalSettingDisabled = "globalSettingDisabled";
            public const string AppSettingDisabled = "appSettingDisabled";
            public const string Paused = "paused";
            public const string Revoked = "revoked";
            public const string CategoryPolicy = "categoryPolicy";
        }

        /// <summary>
        /// Reset to "none" by ClearMessageTelemetryCacheData, so a reason set for one message is
        /// not reported for the next one once the cache is cleared.
        /// </summary>
        private string _notDisplayReason = NotDisplayReason.None;

        public void SetNotDisplayReason(string notDisplayReason) => _notDisplayReason = notDisplayReason;

        private string _actionType = "";
        private string _actionId = "";

        /// <summary>
        /// The single logger instance, used both to write records and to query what has already
        /// been recorded.
        /// </summary>
        private readonly MessagingDataset _messagingTelemetryLogger = new MessagingDataset(null);

        /// <summary>
        /// Protected wrappers over the same fields that UpdateTelemetryParams fills, for use by
        /// derived classes.
        /// </summary>
        protected bool isTelemetryEnabled { get { return _isTelemetryEnabled; } set { _isTelemetryEnabled = value; } }

        protected string telemetryScope { get { return _telemetryScope; } set { _telemetryScope = value; } }

        private string _telemetryScope = null;
        private string _configPolicy = null;
        bool _isTelemetryEnabled = false;

        /// <summary>
        /// Compared against each dataset's dataset_id after upper-casing it, so the policy may give
        /// the id in any case.
        /// </summary>
        private const string _datasetIdForSmartMessage = "7C1F9721-2D5C-44F7-AB64-FA4545A7BA0B";
        /// <summary>
        /// Upper bound, in characters, on the joined initiative text sent in a record.
        /// </summary>
        private const int _maxInitiativeLength = 1024;

        private readonly MessagingRegistryManager _messagingRegistryManager = new MessagingRegistryManager();

        /// <summary>
        /// Must precede any logging: until it runs the scope is null, and both
        /// LogMessagingTelemetry and LogDigestNotAvailableTelemetry return early. The policy is
        /// stored first because GetTelemetryScope and IsTelemetryEnabled both parse _configPolicy.
        /// </summary>
        public void UpdateTelemetryParams(string configPolicy)
        {
            _configPolicy = configPolicy;
            PluginHostSingleton.LogMessage(LogSeverity.Debug, "Update telemetry params with config policy");
            _telemetryScope = GetTelemetryScope();
            PluginHostSingleton.LogMessage(LogSeverity.Debug, "telemetryScope : " + _telemetryScope);
            _isTelemetryEnabled = IsTelemetryEnabled();
        }

        /// <summary>
        /// Reads udc_config.telemetry_policy.telemetry_scope. A missing node anywhere on that path
        /// yields null and a parse failure yields an empty string; callers treat both like "none".
        /// </summary>
        private string GetTelemetryScope()
        {
            PluginHostSingleton.LogMessage(LogSeverity.Debug, "GetTelemetryScope enter");
            try
            {
                return JObject.Parse(_configPolicy)["udc_config"]?["telemetry_policy"]?["telemetry_scope"]?.Value<string>();
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogMessage(LogSeverity.Error, "Error parsing config data: " + ex.ToString());
                return "";
            }
        }

        /// <summary>
        /// Returns true only when metrics sync is allowed and a dataset whose id matches the
        /// messaging dataset id has dataset_enable equal to "true" in any case. A null or malformed
        /// policy throws inside the try, is logged and gives false.
        /// </summary>
        protected virtual bool IsTelemetryEnabled()
        {
            bool isDatasetEnabled = false;
            try
            {
                JObject jsonConfig = Newtonsoft.Json.Linq.JObject.Parse(_configPolicy);
                string device_subscription = jsonConfig?["udc_config"]?["device_subscription"]?.Value<string>();
                List<string> device_subscription_list = jsonConfig?["udc_config"]?["platform_policy"]?["device_subscription_list"]?.ToObject<List<string>>();

                // The metrics check runs before the dataset scan, so a device that may not sync
                // never enables telemetry, whatever the datasets say.
                if (!IsSyncAllowedByMetrics(device_subscription_list, device_subscription))
                {
                    PluginHostSingleton.LogDebug("Sync not allowed by metrics settings.", "IsTelemetryEnabled");
                    return false;
                }

                var datasetsArray = jsonConfig?["udc_config"]?["telemetry_policy"]?["datasets"] as JArray;

                if (datasetsArray != null)
                {
                    // A matching dataset that is disabled only logs, and the scan goes on. With
                    // two entries for the same id, the first "false" and the second "true", the
                    // result is still true; the loop stops at the first enabled match.
                    foreach (var dataset in datasetsArray)
                    {
                        string datasetId = dataset["dataset_id"]?.Value<string>();
                        if (!string.IsNullOrEmpty(datasetId) && datasetId.ToUpper() == _datasetIdForSmartMessage)
                        {
                            string messagingDatasetEnable = dataset["dataset_enable"]?.Value<string>();
                            if (messagingDatasetEnable?.ToLower() == "true")
                            {
                                PluginHostSingleton.LogMessage(LogSeverity.Debug, "Smart messaging : " + messagingDatasetEnable);
                                isDatasetEnabled = true;
                                break;
                            }
                            else
                            {
                                PluginHostSingleton.LogMessage(LogSeverity.Info, "SmartMessaging value is null or disabled for dataset_id: " + datasetId);
                            }
                        }
                    }
                }
                else
                {
                    PluginHostSingleton.LogMessage(LogSeverity.Info, "Telemetry array not found.");
                }
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogMessage(LogSeverity.Error, "Error parsing config data: " + ex.ToString());
            }
            return isDatasetEnabled;
        }

        /// <summary>
        /// Commercial devices are always allowed; all others depend on the anonymous-metrics
        /// setting read through MessagingRegistryManager.
        /// </summary>
        private bool IsSyncAllowedByMetrics(List<string> device_subscription_list, string device_subscription)
        {
            // If device is registered to commercial company, metrics sync will be enable by default.
            if (IsDeviceRegisteredToCommercial(device_subscription_list, device_subscription))
            {
                return true;
            }
            // Device is registered to consumer, need to check anonymous metric flags
            return _messagingRegistryManager.AreAnonymousMetricsEnabled();
        }

        /// <summary>
        /// A non-empty subscription list decides alone: any listed id matching a non-commercial org
        /// id returns false, otherwise true, and device_subscription is ignored. With a null or
        /// empty list, a device_subscription equal to "0x0" or "0x1000", ignoring case, returns
        /// false; any other value, including null or empty, returns true. For example, a list
        /// ["A","B"] with neither id in nonCommercialOrgIds returns true even if
        /// device_subscription is "0x0".
        /// </summary>
        private bool IsDeviceRegisteredToCommercial(List<string> device_subscription_list, string device_subscription)
        {
            // Non-commercial checks take priority over commercial checks.
            if (device_subscription_list != null && device_subscription_list.Count > 0)
            {
                // Check for presence of non-commercial orgId in device_subscription_list.
                foreach (string id in device_subscription_list)
                {
                    if (nonCommercialOrgIds.Contains(id, StringComparer.OrdinalIgnoreCase))
                    {
                        PluginHostSingleton.LogMessage(LogSeverity.Debug, "Non-commercial org id found in device_subscription_list: " + id);
                        return false;
                    }
                }
                return true;
            }
            // Only check for the presence of 0x0 or 0x1000 in device_subscription 
            // if device_subscription_list is not populated. 
            else if (!string.IsNullOrEmpty(device_subscription))
            {
                if (device_subscription.Equals("0x1000", StringComparison.OrdinalIgnoreCase) || device_subscription.Equals("0x0", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }
            
            return true;
        }

        /// <summary>
        /// Builds and sends one record from the message and the cached fields, but only when the
        /// scope is neither empty nor "none" and telemetry is enabled. Exceptions are logged at
        /// debug level and swallowed, so telemetry does not interrupt the caller.
        /// </summary>
        private void LogMessagingTelemetry(Message messageDigest)
        {
            PluginHostSingleton.LogMessage(LogSeverity.Debug, "LogMessagingTelemetry enter");
            try
            {
                // Skip telemetry if nothing needs to be logged:
                if (string.IsNullOrEmpty(_telemetryScope) || _telemetryScope.ToLower() == "none")
                {
                    PluginHostSingleton.LogMessage(LogSeverity.Debug, "Telemetry scope is none");
                    return;
                }

                if (!_isTelemetryEnabled)
                {
                    PluginHostSingleton.LogMessage(LogSeverity.Debug, "Telemetry is not enabled");
                    return;
                }

                MessagingDataset.MessagingActionItemData messagingActionItemData = new MessagingDataset.MessagingActionItemData();

                // The item is passed by ref so UpdateTelemetryData fills it in place. That method
                // swallows its own exceptions, so the item is sent even if only some fields were
                // set.
                UpdateTelemetryData(messageDigest, ref messagingActionItemData);

                _messagingTelemetryLogger.LogTelemetryEventWithDigestDetails(messagingActionItemData);
                PluginHostSingleton.LogMessage(LogSeverity.Debug, "LogMessagingTelemetry exit");
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogMessage(LogSeverity.Debug, "Exception occured when LogMessagingTelemetry " + ex.Message);
            }
            PluginHostSingleton.LogMessage(LogSeverity.Debug, "LogMessagingTelemetry exit");
        }

        /// <summary>
        /// Restores every cached field to its initial value so nothing from this message reaches
        /// the next record.
        /// </summary>
        private void ClearMessageTelemetryCacheData(Message messageDigest)
        {
            _messageStatus = MessageStatusType.None;
            _displayResult = DisplayResultType.None;
            _notDisplayReason = "none";
            _actionType = "";
            _actionId = "";
        }

        /// <summary>
        /// With isOneTimeRecord, the record is written only if the dataset holds no record with
        /// this status text and message id yet. Otherwise every call logs, except DelayedByPolicy
        /// when that is already the last status logged for the message. The cache is cleared
        /// afterwards when asked, even when logging was skipped.
        /// </summary>
        public virtual void CheckAndLogTelemetry(MessageStatusType messageStatusType, Message messageDigest, bool isOneTimeRecord = false, bool isClearCache = false)
        {
            if (messageDigest != null)
            {
                PluginHostSingleton.LogMessage(LogSeverity.Debug, MethodBase.GetCurrentMethod().Name + ":Logging Telemetry for message id-" + messageDigest.Id.ToString() + ", status -" + messageStatusType.ToString());
                if (isOneTimeRecord)
                {
                    if (!_messagingTelemetryLogger.RecordFoundInDB(GetMessageStatusAsString(messageStatusType), messageDigest.Id.ToString()))
                    {
                        // The status must be set before LogMessagingTelemetry because
                        // UpdateTelemetryData reads _messageStatus, not the parameter.
                        SetMessageStatus(messageStatusType);
                        LogMessagingTelemetry(messageDigest);
                    }
                }
                else
                {
                    // Skip DelayedByPolicy telemetry if it is already the last telemetry logged for this message (likely logged for FilterLog)
                    if (messageStatusType == MessageStatusType.DelayedByPolicy
                        && _messagingTelemetryLogger.IsLastLoggedTelemetryStatusForMessage(
                            GetMessageStatusAsString(messageStatusType), messageDigest.Id.ToString()))
                    {
                        PluginHostSingleton.LogDebug(
                            "Skipped logging DelayedByPolicy telemetry as it is already the last logged status for message id-"
                            + messageDigest.Id.ToString(), nameof(this.CheckAndLogTelemetry));
                    }
                    else
                    {
                        SetMessageStatus(messageStatusType);
                        LogMessagingTelemetry(messageDigest);
                    }
                }
                // Clearing comes after the record is built, since building the record reads the
                // cached values.
                if (isClearCache)
                {
                    ClearMessageTelemetryCacheData(messageDigest);
                }
            }
            else
            {
                PluginHostSingleton.LogError("Unable to log telemetry, messageDigest is null.", nameof(this.CheckAndLogTelemetry));
            }
        }

        /// <summary>
        /// Resolves the id through the DigestManager from UtilityProvider and delegates; whatever
        /// FindMessage returns, including null, is handled by the overload above.
        /// </summary>
        public void CheckAndLogTelemetry(MessageStatusType messageStatusType, string messageDigestId, bool isOneTimeRecord = false, bool isClearCache = false)
        {
            DigestManager digestProvider = UtilityProvider.Instance.Get<DigestManager>();
            CheckAndLogTelemetry(messageStatusType, digestProvider.FindMessage(messageDigestId, null), isOneTimeRecord, isClearCache);
        }

        /// <summary>
        /// Uses the same lookup as the one-time check; messageDigest must not be null, since its Id
        /// is read directly.
        /// </summary>
        public virtual bool IsTelemetryStatusLogged(MessageStatusType messageStatusType, Message messageDigest)
        {
            return _messagingTelemetryLogger.RecordFoundInDB(GetMessageStatusAsString(messageStatusType), messageDigest.Id.ToString());
        }

        private void UpdateTelemetryData(Message messageDigest, ref MessagingDataset.MessagingActionItemData messagingActionItemData)
        {
            UpdateTelemetryData(messageDigest, null, ref messagingActionItemData);
        }

        /// <summary>
        /// Joins the non-blank initiative entries with commas; a null list gives "". If the result
        /// exceeds 1024 characters, it is cut at the last comma at or before index 1024 so no entry
        /// is split. When no comma is found past index 0, it is cut at exactly 1024 characters.
        /// </summary>
        public string ProcessInitiativeData(Message messageDigest)
        {
            string initiativeData = "";              

            try
            {               
                initiativeData = messageDigest.Initiative != null ? String.Join(",", messageDigest.Initiative.Where(s => !String.IsNullOrWhiteSpace(s))) : string.Empty;
                
                if (initiativeData.Length > _maxInitiativeLength)
                {
                    int originalLength = initiativeData.Length;
                    PluginHostSingleton.LogMessage(LogSeverity.Info, $"Truncation occurred for message {messageDigest.Id}");

                    // Example: entries of 1000 and 200 characters join to 1201 characters with the
                    // comma at index 1000, so the result is the first entry alone, 1000 characters
                    // long.
                    int lastSafeIndex = initiativeData.LastIndexOf(',', _maxInitiativeLength);
                    if (lastSafeIndex > 0)
                    {
                        initiativeData = initiativeData.Substring(0, lastSafeIndex);
                    }
                    else
                    {
                        initiativeData = initiativeData.Substring(0, _maxInitiativeLength);
                    }

                    PluginHostSingleton.LogMessage(LogSeverity.Info, $"Initiative truncated for message {messageDigest.Id}. Original length: {originalLength}, Truncated length: {initiativeData.Length}");
                }
                PluginHostSingleton.LogMessage(LogSeverity.Debug, "Telemetry will be updated with Initiative: " + initiativeData);
                return initiativeData;
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogMessage(LogSeverity.Error, $"Exception in ProcessInitiativeData for message {messageDigest?.Id}. Error: {ex.Message}");
                // Returns whatever had been built before the failure, which is "" if the join
                // itself failed.
                return initiativeData;
            }
        }

        /// <summary>
        /// Fills the record in place from the message and the cached status, display result, reason
        /// and action data. Fields are set in order, so an exception partway, for instance from a
        /// message with null Criteria, is logged and leaves the later fields unset.
        /// </summary>
        private void UpdateTelemetryData(Message messageDigest, VisualVariant variant, ref MessagingDataset.MessagingActionItemData messagingActionItemData)
        {
            try
            {
                messagingActionItemData.name = messageDigest.Name;
                messagingActionItemData.id = messageDigest.Id.ToString();
                messagingActionItemData.category = messageDigest.Category?.ToString();
                messagingActionItemData.trigger = messageDigest.Criteria.Trigger?.ToString();
                messagingActionItemData.isSilent = messageDigest.IsSilent.ToString();

                messagingActionItemData.initiative = ProcessInitiativeData(messageDigest);
                
                // A count of -1 is reported as "0"; any other value is sent as it is.
                int displayCount = UtilityProvider.Instance.Get<IMessageHistoryProvider>().GetToastDisplayCount(messageDigest.Id.ToString(), messageDigest.Category, messageDigest.Criteria.Associations.OnlyShowAfterRevokedInVantage);
                if (displayCount == -1)
                {
                    messagingActionItemData.totalDisplayCount = "0";
                }
                else
                {
                    messagingActionItemData.totalDisplayCount = displayCount.ToString();
                }

                messagingActionItemData.status = GetMessageStatusAsString(_messageStatus);
                messagingActionItemData.displayResult = GetDisplayResultAsString();

                messagingActionItemData.notDisplayReason = _notDisplayReason;
                messagingActionItemData.variantId = GetVariantId(messageDigest, variant);
                messagingActionItemData.actionType = _actionType;
                messagingActionItemData.actionId = _actionId;

                var country = "";
                Evritra.MessagingPlugin.Utils.Utils.GetCountryCodeFromUdcCache(ref country);
                messagingActionItemData.country = (country != null) ? country.ToString() : null;

                var language = Evritra.MessagingPlugin.Utils.Utils.GetCurrentLanguageCulture();

                // Keeps only the part before the first hyphen, so "en-US" becomes "en" and "fr"
                // stays "fr".
                messagingActionItemData.language = language.Split('-')[0].ToString();
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogMessage(LogSeverity.Debug, "Exception occured when UpdateTelemetryData " + ex.Message);
            }
        }

        /// <summary>
        /// An explicit variant wins. Otherwise the first of the message's visual variants is used,
        /// and a message with none, or a null message, gives an empty string.
        /// </summary>
        private string GetVariantId(Message messageDigest, VisualVariant visualVariant)
        {
            var variantId = string.Empty;
            // visualVariant would be null for filterEvent/feedEvent
            if (visualVariant != null)
            {
                variantId = visualVariant.Id.ToString();
            }
            else
            {
                variantId = messageDigest?.VisualVariants?.FirstOrDefault()?.Id.ToString() ?? string.Empty;
            }

            return variantId;
        }

        /// <summary>
        /// Applies the same scope and enabled checks as LogMessagingTelemetry. It then writes the
        /// digest-not-available event at most once, relying on the dataset to report whether it was
        /// already logged.
        /// </summary>
        public void LogDigestNotAvailableTelemetry(PluginHostInvokerV1 pluginHost)
        {
            // Skip telemetry if nothing needs to be logged:
            if (string.IsNullOrEmpty(_telemetryScope) || _telemetryScope.ToLower() == "none")
            {
                PluginHostSingleton.LogMessage(LogSeverity.Debug, "Telemetry scope is none");
                return;
            }

            if (!_isTelemetryEnabled)
            {
                PluginHostSingleton.LogMessage(LogSeverity.Debug, "Telemetry is not enabled");
                return;
            }

            if (_messagingTelemetryLogger.IsDigestNotAvailableEventLogged())
            {
                PluginHostSingleton.LogMessage(LogSeverity.Debug, "DigestNotAvailable event already logged, skipping.");
                return;
            }
            
            PluginHostSingleton.LogMessage(LogSeverity.Debug, "Logging telemetry due to 404");
            _messagingTelemetryLogger.LogTelemetryWhenDigestNotAvailable();
        }

        /// <summary>
        /// Eligible messages are logged once as Applicable. Otherwise, a status other than None is
        /// logged with the evaluation's one-time flag, after caching a non-empty NotDisplayReason.
        /// An empty reason leaves the current cached one, which is "none" after a previous clear. A
        /// non-eligible result with status None logs nothing, and both logging paths clear the
        /// cache.
        /// </summary>
        internal void LogTelemetryForMessage(Message message, MessageEvaluationResult evaluationResult)
        {
            if (evaluationResult == null)
            {
                PluginHostSingleton.LogError("evaluationResult is null in LogTelemetryForMessage",nameof(LogTelemetryForMessage));
                return;
            }
        
            if (evaluationResult.IsEligible)
            {
                PluginHostSingleton.LogDebug("Message " + (message?.Id.ToString() ?? "unknown") + " is eligible for telemetry. Logging as Applicable.",
                    nameof(LogTelemetryForMessage));
                CheckAndLogTelemetry(MessageStatusType.Applicable, message, true, true);
            }
            else if (evaluationResult.StatusType != MessageStatusType.None)
            {
                PluginHostSingleton.LogDebug($"Logging NotDisplayReason {evaluationResult.NotDisplayReason} for message {message?.Id.ToString() ?? "unknown"}.",
                    nameof(LogTelemetryForMessage));
                if (!string.IsNullOrEmpty(evaluationResult.NotDisplayReason))
                {
                    SetNotDisplayReason(evaluationResult.NotDisplayReason);
                }
                CheckAndLogTelemetry(evaluationResult.StatusType, message, evaluationResult.IsOneTimeRecord, true);
            }
            
        }
    }
}
