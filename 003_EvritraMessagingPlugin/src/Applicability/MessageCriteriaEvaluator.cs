/*
 * Decides whether one digest message may be shown now. It returns a MessageEvaluationResult that
 * carries eligibility and, for most failures, a reason and a telemetry status. EvaluateMessage
 * runs fixed gates in order and stops at the first one that fails: global pause, automatic pause,
 * the GMA revocation rule, display policy, the revoke list, the date range, then
 * IsMessageApplicableBasedOnFilters. That last step checks schema version, geo, language, the base
 * and custom filters (each sent to the host as a "Test-Applicability" request), the trigger, and
 * associations with other digest messages. Exceptions raised in these gates are logged and become
 * an ineligible result with status None. The only instance state is a lock object used while
 * copying custom tags into filter requests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evritra.MessagingPlugin.Common;
using Evritra.MessagingPlugin.DigestHandler;
using Evritra.MessagingPlugin.GMA;
using Evritra.MessagingPlugin.Providers;
using Evritra.MessagingPlugin.Telemetry;
using Evritra.MessagingPlugin.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PluginUtilities;
using PluginUtilities.Helpers;

namespace Evritra.MessagingPlugin.Applicability
{
    /// <summary>
    /// Registered as the MessageCriteria evaluator through IMessageEvaluator. It reads its inputs
    /// on each call from services in UtilityProvider: DigestManager, AppSetting,
    /// IDisplayPolicyProvider, GMAHistoryManager, CustomTags and IMessageHistoryProvider.
    /// </summary>
    public class MessageCriteriaEvaluator : IMessageEvaluator
    {
        /// <summary>
        /// Per-instance lock held while tags are copied into a filter request. It only serializes
        /// concurrent EvaluateApplicabilityFilter calls on the same evaluator object.
        /// </summary>
        private readonly object _lockAdditionalTags = new object();
        EvaluatorType IMessageEvaluator.GetType()
        {
            return EvaluatorType.MessageCriteria;
        }

        /// <summary>
        /// A missing global config in the digest yields false through the null-conditional and ??
        /// false, so an absent config never pauses messages.
        /// </summary>
        internal bool IsPauseAll()
        {
            return UtilityProvider.Instance.Get<DigestHandler.DigestManager>().GetGlobalConfigFromDigest()?.PauseAll ?? false;
        }

        /// <summary>
        /// Same lookup as IsPauseAll but reads PauseAllAutomatic. RequiresPauseForAutomaticMessages
        /// narrows it to automatic, non-on-demand messages.
        /// </summary>
        internal bool IsPauseAllAutomatic()
        {
            return UtilityProvider.Instance.Get<DigestHandler.DigestManager>().GetGlobalConfigFromDigest()?.PauseAllAutomatic ?? false;
        }

        /// <summary>
        /// Only automatic messages are held back by PauseAllAutomatic, and on-demand requests
        /// bypass it. The trigger is compared ignoring case, and a null trigger is not automatic.
        /// </summary>
        internal bool RequiresPauseForAutomaticMessages(DigestHandler.Message messageDigest, bool onDemand)
        {
            // Dereferences messageDigest.Criteria, so a message without Criteria throws here;
            // EvaluateMessage catches that and returns status None.
            return IsPauseAllAutomatic() &&
                string.Equals(messageDigest.Criteria.Trigger, "Automatic", StringComparison.OrdinalIgnoreCase) &&
                !onDemand;
        }

        /// <summary>
        /// Returns true, meaning the gate passes, for every category other than "promotional"
        /// (compared with current-culture case-insensitivity). For promotional messages it passes
        /// when the list is empty or every listed id is revoked according to GMAHistoryManager.
        /// Example: list ["a","b"] with only "a" revoked gives false. A promotional message with a
        /// null list throws at Count and ends as status None in EvaluateMessage.
        /// </summary>
        private bool IsRevokedByGma(string messageCategory, List<string> revokedIdList)
        {
            if (!string.Equals(messageCategory, "promotional", StringComparison.CurrentCultureIgnoreCase))
            {
                return true;
            }
            var gmaHistoryManager = UtilityProvider.Instance.Get<GMAHistoryManager>();
            return revokedIdList.Count == 0 || revokedIdList.All(id => gmaHistoryManager.IsMessageIdRevoked(id));
        }
        /// <summary>
        /// Resolution order: with no DisplayPolicy configured the result equals onDemand, so only
        /// on-demand requests pass. A missing provider or a category the provider rejects gives
        /// false. Otherwise the category's disable flag decides. EvaluateMessage ignores a false
        /// result for silent messages.
        /// </summary>
        public bool IsMessageEnabledByDisplayPolicy(string category, bool onDemand)
        {
            var appSettings = UtilityProvider.Instance.Get<AppSetting>();
            if (appSettings?.Settings?.General?.DisplayPolicy == null)
            {
                PluginHostSingleton.LogDebug(
                    $"DisplayPolicy is not defined only ondDemand messages will be displayed onDemand: {onDemand}",
                    nameof(IsMessageEnabledByDisplayPolicy));
                return onDemand;
            }
            var displayPolicyProvider = UtilityProvider.Instance.Get<IDisplayPolicyProvider>();
            if (displayPolicyProvider == null)
            {
                PluginHostSingleton.LogError("DisplayPolicyProvider is null", nameof(IsMessageEnabledByDisplayPolicy));
                return false;
            }
            if (!displayPolicyProvider.IsValidDisplayCategory(category, out DisplayCategory displaycat))
            {
                return false;
            }
            if (!displaycat.disable)
            {
                PluginHostSingleton.LogDebug($" DisplayCategory is enabled", nameof(IsMessageEnabledByDisplayPolicy));
                return true;
            }
            else
            {
                PluginHostSingleton.LogDebug($"for DisplayCategory:{category} the messages are disabled", nameof(IsMessageEnabledByDisplayPolicy));
                return false;
            }
        }
        /// <summary>
        /// On-demand requests are never treated as revoked. For automatic ones the message Id is
        /// looked up in AppSetting's Digest.revokeList, and a missing setting or list counts as not
        /// revoked.
        /// </summary>
        private bool IsRevokeMessage(Message message, bool onDemand)
        {
            if (onDemand)
            {
                return false; 
            }
            var appSetting = UtilityProvider.Instance.Get<AppSetting>();
            if (appSetting?.Settings?.General?.Digest?.revokeList != null)
            {
                return IsDigestMessageInRevokeList(message.Id.ToString(), appSetting.Settings.General.Digest.revokeList);
            }
            return false;

        }
        /// <summary>
        /// Matches by comparing each Guid's string form with the given id, ignoring case.
        /// Guid.ToString() produces the hyphenated form, so an upper-case id like "AB12…" still
        /// matches, but an id written with braces does not. An empty list gives false.
        /// </summary>
        public bool IsDigestMessageInRevokeList(string digestMessageId, List<Guid> revokeIds)
        {
            return revokeIds.Any(id => string.Equals(id.ToString(), digestMessageId, StringComparison.CurrentCultureIgnoreCase));
        }

        /// <summary>
        /// The gate order sets which status is reported when several gates would fail. For example,
        /// a paused digest reports BlockedByUser even for a message that is also on the revoke
        /// list, because the pause check runs first.
        /// </summary>
        public MessageEvaluationResult EvaluateMessage(Message message, EvaluateParams evaluateParams)
        {
            try
            {
                // A null message is rejected before any gate dereferences it. It is reported with
                // status None and no reasons.
                if (message == null)
                {
                    PluginHostSingleton.LogDebug("Message digest is null.", nameof(EvaluateMessage));
                    return new MessageEvaluationResult(false)
                    {
                        StatusType = TelemetryUtils.MessageStatusType.None
                    };
                }

                // PauseAll blocks every message, on-demand included, and is recorded once as
                // BlockedByUser.
                if (IsPauseAll())
                {
                    PluginHostSingleton.LogDebug("Pause all is true hence message cannot be displayed", nameof(EvaluateMessage));
                    return new MessageEvaluationResult(false)
                    {
                        FailureReason = "paused by digest",
                        NotDisplayReason = "paused",
                        StatusType = TelemetryUtils.MessageStatusType.BlockedByUser,
                        IsOneTimeRecord = true
                    };
                }

                // Only automatic, non-on-demand messages reach this branch. No reason and no
                // one-time record are set.
                if (RequiresPauseForAutomaticMessages(message, evaluateParams.OnDemand))
                {
                    PluginHostSingleton.LogDebug("PauseAllAutomatic is true and Message is automatic hence cannot be displayed", nameof(EvaluateMessage));
                    // this should not act as a blocker for rule engine, as silent message might need to be evaluated.
                    return new MessageEvaluationResult(false)
                    {
                        StatusType = TelemetryUtils.MessageStatusType.None
                    };
                }
                // A false here means a promotional message whose required Vantage revocations have
                // not all happened. Non-promotional messages always pass this gate.
                if (!IsRevokedByGma(message.Category,
                                    message.Criteria.Associations.OnlyShowAfterRevokedInVantage))
                {
                    PluginHostSingleton.LogDebug("Message not revoked by GMA", nameof(EvaluateMessage));
                    return new MessageEvaluationResult(false)
                    {
                        FailureReason = "conditions not met",
                        NotDisplayReason = "associations.onlyShowAfterRevokedInVantage",
                        StatusType = TelemetryUtils.MessageStatusType.NotApplicable,
                        IsOneTimeRecord = true
                    };
                }

                // A display-policy rejection only blocks non-silent messages. A silent message
                // continues to the remaining gates even when its category is disabled.
                if (!IsMessageEnabledByDisplayPolicy(message.Category, evaluateParams.OnDemand) && !message.IsSilentMessage())
                {
                    return new MessageEvaluationResult(false)
                    {
                        StatusType = TelemetryUtils.MessageStatusType.None
                    };
                }

                // Checked after display policy. IsRevokeMessage returns false for on-demand
                // requests, so the revoke list only affects automatic evaluation.
                if (IsRevokeMessage(message, evaluateParams.OnDemand))
                {
                    PluginHostSingleton.LogDebug("RevokeList contains the id present in digest hence message cannot be displayed", nameof(EvaluateMessage));
                    return new MessageEvaluationResult(false)
                    {
                        NotDisplayReason = "revoked",
                        StatusType = TelemetryUtils.MessageStatusType.NotApplicable,
                        IsOneTimeRecord = true
                    };
                }

                // Runs the date range check and then the filter checks. A failing result is passed
                // through unchanged with its reasons and status.
                MessageEvaluationResult evaluationResult = IsMessageCriteriaMet(message, evaluateParams.OnDemand);

                if (!evaluationResult.IsEligible)
                {
                    return evaluationResult;
                }
            }
            catch (Exception ex)
            {
                // Any exception thrown by the gates above, for example from a message whose
                // Criteria is null, is logged as an error and reported with status None.
                PluginHostSingleton.LogError("Exception occured when evaluating applicability " + ex.Message, nameof(EvaluateMessage));
                return new MessageEvaluationResult(false)
                {
                    StatusType = TelemetryUtils.MessageStatusType.None
                };
            }

            // Reached only when every gate, including IsMessageCriteriaMet, reported eligible.
            return new MessageEvaluationResult(true);
        }
        /// <summary>
        /// Date range is checked before filters, so an expired message never triggers a host round
        /// trip for its applicability filters.
        /// </summary>
        private MessageEvaluationResult IsMessageCriteriaMet(Message messageDigest, bool onDemand)
        {
            try
            {
                MessageEvaluationResult dateRangeResult = IsMessageApplicableForDateRange(messageDigest);
                if (!dateRangeResult.IsEligible)
                {
                    return dateRangeResult;
                }
                return IsMessageApplicableBasedOnFilters(messageDigest, onDemand);
            }
            catch (Exception ex)
            {
                // Exceptions here are logged at debug level. Examples are a DisplayDateStart
                // without a value, a null SupportedLanguages list, or a failure from the host Send
                // call. Control then falls through to the status None result below.
                PluginHostSingleton.LogDebug("Exception occured when evaluating criteria" + ex.Message, nameof(IsMessageCriteriaMet));
            }
            return new MessageEvaluationResult(false)
            {
                StatusType = TelemetryUtils.MessageStatusType.None
            };
        }
        //DateStart and DateEnd
        internal MessageEvaluationResult IsMessageApplicableForDateRange(Message message)
        {
            // Value on these nullable dates throws InvalidOperationException when either is unset.
            // IsMessageCriteriaMet catches that and returns status None.
            DateTime displayDateStart = message.Criteria.DisplayDateStart.Value;
            DateTime displayDateStop = message.Criteria.DisplayDateStop.Value;

            PluginHostSingleton.LogDebug("displayDateStart : " + displayDateStart.ToString(), nameof(IsMessageApplicableForDateRange));
            PluginHostSingleton.LogDebug("displayDateStop : " + displayDateStop.ToString(), nameof(IsMessageApplicableForDateRange));
            // When now is outside the range, a future start is tested before a past stop. So a
            // reversed range whose start is in the future and stop in the past reports
            // DateInFuture. If neither check fires, control falls through to the eligible result
            // below.
            if (!PluginDateTimeUtility.IsCurrentTimestampInRange(displayDateStart, displayDateStop))
            {
                if (PluginDateTimeUtility.IsTimestampInFuture(displayDateStart))
                {
                    PluginHostSingleton.LogDebug("Message cannot be displayed : displayDateStart is in the future", nameof(IsMessageApplicableForDateRange));
                    return new MessageEvaluationResult(false)
                    {
                        FailureReason = "conditions not met",
                        StatusType = TelemetryUtils.MessageStatusType.DateInFuture,
                        IsOneTimeRecord = true
                    };
                }

                if (PluginDateTimeUtility.IsTimestampInPast(displayDateStop))
                {
                    PluginHostSingleton.LogDebug("Message cannot be displayed : displayDateStop is in the past", nameof(IsMessageApplicableForDateRange));
                    return new MessageEvaluationResult(false)
                    {
                        FailureReason = "conditions not met",
                        StatusType = TelemetryUtils.MessageStatusType.DateInPast,
                        IsOneTimeRecord = true
                    };
                }
            }
            PluginHostSingleton.LogDebug("Message will be displayed since the date is in the range.", nameof(IsMessageApplicableForDateRange));
            return new MessageEvaluationResult(true);
        }
        /// <summary>
        /// Checks run in this order: schema version, geos, languages, base filter presence,
        /// sanitized base entries, base filter, custom filter, trigger, associations. Each failure
        /// returns a one-time NotApplicable record naming the failing criterion. Success is
        /// recorded once as Applicable.
        /// </summary>
        private MessageEvaluationResult IsMessageApplicableBasedOnFilters(Message message, bool onDemand)
        {
            if (!IsSchemaVersionSupported(message.Criteria.SchemaVersion))
            {
                return new MessageEvaluationResult(false)
                {
                    FailureReason = "conditions not met",
                    NotDisplayReason = "schemaVersion",
                    StatusType = TelemetryUtils.MessageStatusType.NotApplicable,
                    IsOneTimeRecord = true
                };
            }

            if (!IsCountryInSupportedGeos(message))
            {
                return new MessageEvaluationResult(false)
                {
                    FailureReason = "conditions not met",
                    NotDisplayReason = "supportedGeos",
                    StatusType = TelemetryUtils.MessageStatusType.NotApplicable,
                    IsOneTimeRecord = true
                };
            }

            // Language is matched against the current parent culture returned by Utils.
            if (!IsLangSupported(ref message))
            {
                PluginHostSingleton.LogDebug("Supported Lang check failed for :" + message.Id.ToString(), nameof(IsMessageApplicableBasedOnFilters));
                return new MessageEvaluationResult(false)
                {
                    FailureReason = "conditions not met",
                    NotDisplayReason = "supportedLangs",
                    StatusType = TelemetryUtils.MessageStatusType.NotApplicable,
                    IsOneTimeRecord = true
                };
            }

            // A message with no base filter is never applicable; there is no default of "matches
            // everything".
            if (!message.IsBaseFilterDefined())
            {
                PluginHostSingleton.LogDebug("Base filter is not defined", nameof(IsMessageApplicableBasedOnFilters));
                PluginHostSingleton.LogDebug($"{message.Id} Is Applicable: false", nameof(IsMessageApplicableBasedOnFilters));
                return new MessageEvaluationResult(false)
                {
                    FailureReason = "applicability failed",
                    NotDisplayReason = "baseFilter",
                    StatusType = TelemetryUtils.MessageStatusType.NotApplicable,
                    IsOneTimeRecord = true
                };
            }

            // The sanitized list is what gets evaluated. If sanitizing leaves no entries, the else
            // branch below fails the message with reason "baseFilter", just as an undefined filter
            // does.
            List<Dictionary<string, string>> filterEntries = message.SanitizeBaseFilterEntries();

            if (filterEntries.Count > 0)
            {
                // Each EvaluateApplicabilityFilter call is a synchronous round trip to the host,
                // so the custom filter is only sent after the base filter has passed.
                if (!EvaluateApplicabilityFilter(filterEntries, onDemand))
                {
                    return new MessageEvaluationResult(false)
                    {
                        FailureReason = "applicability failed",
                        NotDisplayReason = "baseFilter",
                        StatusType = TelemetryUtils.MessageStatusType.NotApplicable,
                        IsOneTimeRecord = true
                    };
                }

                if (message.IsCustomFilterDefined() && !EvaluateApplicabilityFilter(message.Criteria.CustomFilter, onDemand))
                {
                    return new MessageEvaluationResult(false)
                    {
                        FailureReason = "applicability failed",
                        NotDisplayReason = "customFilter",
                        StatusType = TelemetryUtils.MessageStatusType.NotApplicable,
                        IsOneTimeRecord = true
                    };
                }

                // Automatic evaluation needs an explicit trigger, while an on-demand request with
                // no trigger continues to the association check.
                if (string.IsNullOrEmpty(message.Criteria.Trigger) && !onDemand)
                {
                    PluginHostSingleton.LogDebug("messageDigest.Criteria.Trigger field is missing or set to null and trigger is automatic", nameof(IsMessageApplicableBasedOnFilters));
                    return new MessageEvaluationResult(false)
                    {
                        FailureReason = "conditions not met",
                        NotDisplayReason = "triggerNotMatched",
                        StatusType = TelemetryUtils.MessageStatusType.NotApplicable,
                        IsOneTimeRecord = true
                    };
                }
                
                // A non-empty trigger is checked against the evaluation mode. For example, trigger
                // "OnDemand" evaluated with onDemand false fails with reason "triggerNotMatched".
                if (!string.IsNullOrEmpty(message.Criteria.Trigger) && !IsSameTriggerCriteria(message.Criteria.Trigger, onDemand))
                {
                    return new MessageEvaluationResult(false)
                    {
                        FailureReason = "conditions not met",
                        NotDisplayReason = "triggerNotMatched",
                        StatusType = TelemetryUtils.MessageStatusType.NotApplicable,
                        IsOneTimeRecord = true
                    };

                }
            }
            else
            {
                PluginHostSingleton.LogDebug("Base filter has NO non-empty records", nameof(IsMessageApplicableBasedOnFilters));
                PluginHostSingleton.LogDebug($"{message.Id} Is Applicable: false", nameof(IsMessageApplicableBasedOnFilters));
                return new MessageEvaluationResult(false)
                {
                    FailureReason = "applicability failed",
                    NotDisplayReason = "baseFilter",
                    StatusType = TelemetryUtils.MessageStatusType.NotApplicable,
                    IsOneTimeRecord = true
                };
            }
           
            // Associations come last, after all filter round trips. For on-demand requests they
            // always pass.
            var associationResult = IsMessageAllowedByAssociations(message, onDemand);
            if (!associationResult.IsEligible)
            {
                return associationResult;
            }
            return new MessageEvaluationResult(true)
            {
                StatusType = TelemetryUtils.MessageStatusType.Applicable,
                IsOneTimeRecord = true
            };
        }

        /// <summary>
        /// Accepts a digest schema whose major version equals the plugin's and whose minor version
        /// is not higher; build and revision are ignored. If the local version were 2.3, then
        /// "2.1.9" and "2.3.7" pass while "2.4" and "3.0" fail. An input such as "2" or "abc" makes
        /// Version.Parse throw, which is logged and yields false.
        /// </summary>
        private bool IsSchemaVersionSupported(string schemaVersionAsString)
        {
            if (string.IsNullOrEmpty(schemaVersionAsString))
            {
                PluginHostSingleton.LogDebug("messageDigest.Criteria.SchemaVersion field is missing or is set to null", nameof(IsSchemaVersionSupported));
                return false;
            }
            try
            {
                Version localVersion = Version.Parse(MessagingPlugin.MessageCurrentSchemaVersion);
                Version schemaVersionFromDigest = Version.Parse(schemaVersionAsString);

                //Checking major,minor supported  version and allow all patch version
                bool isSupported = localVersion.Major == schemaVersionFromDigest.Major && localVersion.Minor >= schemaVersionFromDigest.Minor;
                if (!isSupported)
                    PluginHostSingleton.LogDebug("schema version:" + schemaVersionFromDigest.ToString() + " not matched with  messageCurrentSchemaVersion: " + localVersion.ToString(), nameof(IsSchemaVersionSupported));

                return isSupported;
            }
            catch (Exception e)
            {
                PluginHostSingleton.LogError("Exception thrown while parsing schema version  : " + e.Message, nameof(IsSchemaVersionSupported));
            }

            return false;
        }

        /// <summary>
        /// A missing or empty geo list fails the message; an empty list is not read as allowing all
        /// geos.
        /// </summary>
        private bool IsCountryInSupportedGeos(Message messageDigest)
        {
            List<string> supportedCountryCodes = messageDigest.Criteria.SupportedGeos;
            if (supportedCountryCodes == null || supportedCountryCodes.Count == 0)
            {
                PluginHostSingleton.LogDebug("messageDigest.Criteria.SupportedGeos field is missing or is empty", nameof(IsCountryInSupportedGeos));
                return false;
            }

            string countryCodeFromUdcCache = "";
            // The country code arrives through the ref argument, and it stays empty if the helper
            // cannot supply one.
            Utils.Utils.GetCountryCodeFromUdcCache(ref countryCodeFromUdcCache);

            // The country lookup comes before the wildcard test, so even a "*" geo list fails when
            // the device country is unknown.
            if (string.IsNullOrEmpty(countryCodeFromUdcCache))
            {
                PluginHostSingleton.LogDebug("Unable to get country info from MachineInfoCached", nameof(IsCountryInSupportedGeos));
                return false;
            }
                                                                  
            // The wildcard must be exactly "*", while country codes are compared ignoring case;
            // for example "us" matches a cached "US".
            if (supportedCountryCodes.Contains("*") ||
                supportedCountryCodes.Contains(countryCodeFromUdcCache, StringComparer.OrdinalIgnoreCase))
            {
                PluginHostSingleton.LogDebug("Country code is matched in messageDigest.Criteria.SupportedGeos", nameof(IsCountryInSupportedGeos));
                return true;
            }

            PluginHostSingleton.LogDebug("Country code is not matched in messageDigest.Criteria.SupportedGeos", nameof(IsCountryInSupportedGeos));
            return false;
        }

        /// <summary>
        /// Passes on the first entry that is "*" (exact match) or that equals the current parent
        /// language ignoring case. An empty list gives false. A null list throws in the foreach,
        /// and IsMessageCriteriaMet turns that into status None.
        /// </summary>
        private bool IsLangSupported(ref Message messageDigest)
        {
            List<string> supportedLanguages = messageDigest.Criteria.SupportedLanguages;
            string curLang = Utils.Utils.GetCurrentParentLanguageCulture();

            foreach (string supportedLang in supportedLanguages)
            {
                if (string.Equals(supportedLang, "*"))
                {
                    return true;
                }
                if (string.Equals(curLang, supportedLang, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Builds a request holding the filter list, a fresh GUID id and a copy of the custom tags,
        /// and sends it to the host under "Test-Applicability". It then reads id, isApplicable and
        /// reason from the JSON found in the response's data field. The result is true only when
        /// the returned id equals the GUID (ignoring case) and isApplicable reads "true". A
        /// mismatch or any parse failure gives false.
        /// </summary>
        private bool EvaluateApplicabilityFilter(List<Dictionary<string, string>> filterList, bool onDemand)
        {
            bool eval = false;
            var idGuid = Guid.NewGuid();
            var testApplicabilityData = new TestAplicabilityData();
            testApplicabilityData.filters = filterList;
            PluginHostSingleton.LogDebug($" Added Filters count {testApplicabilityData.filters.Count}", nameof(EvaluateApplicabilityFilter));
            testApplicabilityData.id = idGuid.ToString();
            testApplicabilityData.additionalTags = new Dictionary<string, string>();

            // Tags are fetched outside the lock; only the copy into the request is locked. The
            // request's tag dictionary is new and the source is a dictionary, so Add cannot meet a
            // duplicate key.
            var additionalTags = UtilityProvider.Instance.Get<CustomTags>()?.AdditionalTags() ?? new Dictionary<string, string>();
            lock (_lockAdditionalTags)
            {
                foreach (var tag in additionalTags)
                {
                    testApplicabilityData.additionalTags.Add(tag.Key, tag.Value);
                }
            }
            PluginHostSingleton.LogDebug($" Added additional tags", nameof(EvaluateApplicabilityFilter));

            // Null properties are omitted from the serialized request rather than sent as JSON
            // nulls.
            var setting = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore
            };
            // Send sits outside the try below, so an exception from it propagates to
            // IsMessageCriteriaMet, which catches it and returns status None.
            var result = PluginHostSingleton.Send("Test-Applicability", JsonConvert.SerializeObject(testApplicabilityData, setting));
            try
            {
                var dataResult = JsonConvert.DeserializeObject<Evritra.Udc.ClientBroker.Dotnet.Result>(result);
                string resultData = dataResult.cppCliMessage.response.data;

                var json = JObject.Parse(resultData);
                var commandId = json["id"]?.ToString();
                var isMatch = json["isApplicable"]?.ToString(); //VariantModel.IsApplicable Is Nullable String
                var reason = json["reason"]?.ToString(); //VariantModel.Reason Is Nullable String

                // A response carrying any other id, or no id at all, is treated as not applicable.
                if (idGuid.ToString().ToLower() == commandId?.ToLower())
                {
                    // The value is compared as lower-cased text. A JSON string "True" and a JSON
                    // boolean true (whose ToString is "True") both pass, while a missing field
                    // gives null and fails.
                    if (isMatch?.ToLower() == "true")
                    {
                        eval = true;
                        PluginHostSingleton.LogDebug("The applicability filter matched. IsApplicable is " + isMatch + ". Reason: " + reason, nameof(EvaluateApplicabilityFilter));
                    }
                    else
                    {
                        PluginHostSingleton.LogError("The applicability filter not match. IsApplicable is " + isMatch + ". Reason: " + reason, nameof(EvaluateApplicabilityFilter));
                    }
                }
                else
                {
                    PluginHostSingleton.LogError("The filterId: " + idGuid + " is not same with the commandId: " + commandId, nameof(EvaluateApplicabilityFilter));
                }
            }
            catch (Exception e)
            {
                PluginHostSingleton.LogError("Exception thrown while parsing  : " + e.Message, nameof(EvaluateApplicabilityFilter));
            }

            return eval;
        }

        //Check whether the message criteria allows displaying the message on demand
        private bool IsSameTriggerCriteria(string triggerCriteria, bool onDemand)
        {
            bool result = true;  //display the message incase of message criteria is not mentioned
            // On-demand requests accept any trigger value.
            if (onDemand)
            {
                return true;
            }
            // Only reached with a non-empty trigger, because the caller checks first. "automatic"
            // passes; "Scheduled" fails and is logged as an error.
            if (!triggerCriteria.Equals("Automatic", StringComparison.OrdinalIgnoreCase))
            {
                PluginHostSingleton.LogError("Automatic is not matched with messageDigestCriteriaTrigger : " + triggerCriteria, nameof(IsSameTriggerCriteria));
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Skipped entirely for on-demand requests. Otherwise the avoid-if-shown check runs before
        /// the fulfilled check, and the first failure sets the reported reason.
        /// </summary>
        internal MessageEvaluationResult IsMessageAllowedByAssociations(Message message, bool onDemand)
        {
            if (onDemand)
            {
                return new MessageEvaluationResult(true);
            }
            // Check if the message can be displayed based on the state of other messages
            if (!IsMessageAllowedBasedOnShownAssociations(message))
            {
                PluginHostSingleton.LogDebug($"Message with id: {message.Id} is not allowed BasedOn ShownAssociations", nameof(IsMessageAllowedByAssociations));
                return new MessageEvaluationResult(false)
                {
                    FailureReason = "conditions not met",
                    NotDisplayReason = "associations.avoidIfShownMessage",
                    StatusType = TelemetryUtils.MessageStatusType.NotApplicable,
                    IsOneTimeRecord = true
                };
            }

            if (!IsMessageAllowedBasedOnFulfilledAssociations(message))
            {
                PluginHostSingleton.LogDebug($"Message with id: {message.Id} is not allowed BasedOn FulfilledAssociations", nameof(IsMessageAllowedByAssociations));
                return new MessageEvaluationResult(false)
                {
                    FailureReason = "conditions not met",
                    NotDisplayReason = "associations.onlyShowAfterMessageFulfilled",
                    StatusType = TelemetryUtils.MessageStatusType.NotApplicable,
                    IsOneTimeRecord = true
                };
            }
            PluginHostSingleton.LogDebug($"Message with id: {message.Id} allowed by associations", nameof(IsMessageAllowedByAssociations));
            return new MessageEvaluationResult(true);
        }

        /// <summary>
        /// Blocks the message if any other listed message has a toast display count above zero.
        /// Entries equal to this message's own Id string are skipped. An associated message missing
        /// from the digest is looked up with an empty category and an empty revoked list. A missing
        /// history provider lets the check pass instead of blocking.
        /// </summary>
        public bool IsMessageAllowedBasedOnShownAssociations(Message message)
        {
            if (message?.Criteria?.Associations?.AvoidIfShownMessage == null)
            {
                // No associations to check, so it's allowed
                return true;
            }

            foreach (var shownMessageId in message.Criteria.Associations.AvoidIfShownMessage)
            {
                // Compared against the Guid's lower-case hyphenated string with ordinal equality,
                // so an upper-case copy of the message's own id is not skipped.
                if (shownMessageId != message.Id.ToString())
                {
                    var shownMessage = UtilityProvider.Instance.Get<DigestManager>()?.FindMessage(shownMessageId);
                    var shownMessageCategory = shownMessage?.Category ?? string.Empty;
                    var revokedIdList = shownMessage?.Criteria?.Associations?.OnlyShowAfterRevokedInVantage ?? new List<string>();
                    var messageHistoryProvider = UtilityProvider.Instance.Get<IMessageHistoryProvider>();
                    if (messageHistoryProvider != null && messageHistoryProvider.GetToastDisplayCount(shownMessageId, shownMessageCategory, revokedIdList) > 0)
                    {
                        PluginHostSingleton.LogDebug("Skipping message since one of the associated ids is shown. Shown message id: " + shownMessageId, nameof(IsMessageAllowedBasedOnShownAssociations));
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Every other listed message must exist in the digest and have been displayed at least its
        /// own MaxDisplayCount times. A missing message or a missing history provider blocks,
        /// unlike the shown check. Example: MaxDisplayCount 3 with 2 displays blocks; 3 displays
        /// passes. A null list allows.
        /// </summary>
        public bool IsMessageAllowedBasedOnFulfilledAssociations(Message message)
        {
            if (message?.Criteria?.Associations?.OnlyShowAfterMessageFulfilled == null)
            {
                return true;
            }

            foreach (var associatedMessageId in message.Criteria.Associations.OnlyShowAfterMessageFulfilled)
            {
                if (associatedMessageId == message.Id.ToString())
                {
                    continue;
                }
                var associatedMessage = UtilityProvider.Instance.Get<DigestManager>()?.FindMessage(associatedMessageId);
                if (associatedMessage == null)
                {
                    PluginHostSingleton.LogDebug($"Associated message id: {associatedMessageId} not found. Blocking the message", nameof(IsMessageAllowedBasedOnFulfilledAssociations));
                    return false;
                }
                // Check if the associated message has been shown at least maxDisplayCount times
                var revokedIdList = associatedMessage.Criteria?.Associations?.OnlyShowAfterRevokedInVantage ?? new List<string>();
                var messageHistoryProvider = UtilityProvider.Instance.Get<IMessageHistoryProvider>();
                if (messageHistoryProvider == null)
                {
                    PluginHostSingleton.LogDebug($"MessageHistoryProvider is null. Blocking the message", nameof(IsMessageAllowedBasedOnFulfilledAssociations));
                    return false;
                }
                // Display count is looked up by the associated message's own Id string and
                // category. A null Criteria on that message throws here and ends as status None
                // further up.
                if (messageHistoryProvider.GetToastDisplayCount(associatedMessage.Id.ToString(), associatedMessage.Category, revokedIdList) < associatedMessage.Criteria.MaxDisplayCount)
                {
                    PluginHostSingleton.LogDebug($"Associated message id: {associatedMessageId} not fulfilled. Blocking the message", nameof(IsMessageAllowedBasedOnFulfilledAssociations));
                    return false;
                }
            }

            return true;
        }

    }
}
