/*
 * Decides whether a message may be shown, based on its display history and its category's display
 * policy. EvaluateMessage first asks the history provider whether the message may repeat. It then
 * applies the category policy in a fixed order: policy present, category valid and enabled,
 * on-demand bypass, a delay in days after OOBE, a cap on displays in a rolling window, and a
 * minimum spacing since the last display. In OOBE mode the cap and spacing count the
 * informational, promotional and functional categories together with GMA history; otherwise they
 * count only the message's own category. Window checks prune expired timestamps and write the
 * pruned lists back through MessagingRegistryManager, so evaluating a message also changes stored
 * history.
 */
using Evritra.MessagingPlugin.Common;
using Evritra.MessagingPlugin.DigestHandler;
using Evritra.MessagingPlugin.GMA;
using Evritra.MessagingPlugin.Providers;
using Evritra.MessagingPlugin.Telemetry;
using Evritra.MessagingPlugin.Utils;
using PluginUtilities;
using System;
using NotDisplayReason = Evritra.MessagingPlugin.Telemetry.TelemetryUtils.NotDisplayReason;
using System.Collections.Generic;
using System.Xml;

using static Evritra.MessagingPlugin.Common.Constants;

namespace Evritra.MessagingPlugin.Applicability
{
    /// <summary>
    /// Registered as EvaluatorType.MessageHistory. It has no fields, so every call resolves its
    /// services afresh through UtilityProvider.Instance.
    /// </summary>
    public class MessageHistoryEvaluator : IMessageEvaluator
    {
        /// <summary>
        /// Returns true while the category's displays inside the window, plus GMA displays when the
        /// category is promotional, stay below windowMaxDisplayCount. Example: window 7 days, max
        /// 3, two promotional timestamps in the last 7 days and one GMA display give 2 + 1 = 3,
        /// which is not below 3, so false.
        /// </summary>
        private bool IsWindowPeriodMatch(string messageCategory, TimeSpan windowPeriod, int windowMaxDisplayCount, List<string> gmaIds)
        {
            var dateTimes = UtilityProvider.Instance.Get<IMessageHistoryProvider>().GetTimestamps(messageCategory);
            // Captured once so that the pruning below measures every timestamp against the same
            // instant.
            DateTime currentTimeStamp = DateTime.Now;

            int displayedGMACountPerOOBEWindow = 0;

            // Remove the timestamps which are not present in our window i.e. now - windowPeriod
            dateTimes.RemoveAll(delegate (DateTime t) { return currentTimeStamp - t > windowPeriod; });

            // The pruned list is stored back as a semicolon-separated string, so expired entries
            // leave storage on each check; an empty list is written as an empty string.
            var timeStamp = string.Join(";", dateTimes);
            UtilityProvider.Instance.Get<MessagingRegistryManager>().UpdateTimeStampsListForShownToast(messageCategory, timeStamp);

            // Only the promotional category adds GMA history to its count, and the category name
            // is matched case-insensitively.
            if (string.Equals(messageCategory, "promotional", StringComparison.OrdinalIgnoreCase))
            {
                displayedGMACountPerOOBEWindow = UtilityProvider.Instance.Get<GMAHistoryManager>().GetGMAMessageDisplayedCount(windowPeriod);
            }

            PluginHostSingleton.LogDebug($"UDC displayed count: {dateTimes.Count}, GMA history count: {displayedGMACountPerOOBEWindow}, Window max display count : {windowMaxDisplayCount}", nameof(IsWindowPeriodMatch));
            // The comparison is strict, so reaching the maximum blocks the next message, and a
            // maximum of 0 blocks every message.
            return dateTimes.Count + displayedGMACountPerOOBEWindow < windowMaxDisplayCount;
        }

        /// <summary>
        /// OOBE-mode cap: informational, promotional and functional displays inside the window are
        /// summed with the GMA count, whatever the message's own category. Example: 1 + 1 + 0 plus
        /// 1 GMA display against a maximum of 3 gives a total of 3, so false.
        /// </summary>
        private bool DoesGlobalOobeWindowsAllowsAnyMoreMessages(TimeSpan windowPeriod, int windowMaxDisplayCount, List<string> gmaIds)
        {
            var messageHistoryProvider = UtilityProvider.Instance.Get<IMessageHistoryProvider>();

            var combinedTimestamps = new List<DateTime>();

            var informationalTimestamps = messageHistoryProvider.GetTimestamps("informational");
            var promotionalTimestamps = messageHistoryProvider.GetTimestamps("promotional");
            var functionalTimestamps = messageHistoryProvider.GetTimestamps("functional");

            combinedTimestamps.AddRange(informationalTimestamps);
            combinedTimestamps.AddRange(promotionalTimestamps);
            combinedTimestamps.AddRange(functionalTimestamps);

            DateTime currentTimeStamp = DateTime.Now;

            // The combined list was filled before pruning, so it is pruned with the same predicate
            // and the same instant; its count therefore equals the sum of the three pruned
            // category counts.
            combinedTimestamps.RemoveAll(delegate (DateTime t) { return currentTimeStamp - t > windowPeriod; });
            informationalTimestamps.RemoveAll(delegate (DateTime t) { return currentTimeStamp - t > windowPeriod; });
            promotionalTimestamps.RemoveAll(delegate (DateTime t) { return currentTimeStamp - t > windowPeriod; });
            functionalTimestamps.RemoveAll(delegate (DateTime t) { return currentTimeStamp - t > windowPeriod; });

            var messagingRegistryManager = UtilityProvider.Instance.Get<MessagingRegistryManager>();
            // All three categories are written back, so one OOBE check also clears expired entries
            // from every category's stored list.
            messagingRegistryManager.UpdateTimeStampsListForShownToast("informational", string.Join(";", informationalTimestamps));
            messagingRegistryManager.UpdateTimeStampsListForShownToast("promotional", string.Join(";", promotionalTimestamps));
            messagingRegistryManager.UpdateTimeStampsListForShownToast("functional", string.Join(";", functionalTimestamps));

            // Unlike the per-category path, GMA displays count against the OOBE cap for every
            // category.
            int displayedGMACountPerOOBEWindow = UtilityProvider.Instance.Get<GMAHistoryManager>().GetGMAMessageDisplayedCount(windowPeriod);

            int totalOobeDisplayedMessageCount = combinedTimestamps.Count + displayedGMACountPerOOBEWindow;

            PluginHostSingleton.LogDebug($"Global OOBE tracking - Total UDC displayed count: {combinedTimestamps.Count} " +
                                       $"(informational: {informationalTimestamps.Count}, promotional: {promotionalTimestamps.Count}, functional: {functionalTimestamps.Count}), " +
                                       $"GMA history count: {displayedGMACountPerOOBEWindow}, Global max display count: {windowMaxDisplayCount}, Total: {totalOobeDisplayedMessageCount}", nameof(DoesGlobalOobeWindowsAllowsAnyMoreMessages));

            return totalOobeDisplayedMessageCount < windowMaxDisplayCount;
        }

        /// <summary>
        /// Validates whether the required time spacing has elapsed since the last message was shown
        /// across all categories in Global OOBE mode.
        ///
        /// Global OOBE mode treats all categories as one unified counter and only one popup should be
        /// visible at any point of time.
        /// This method retrieves the most recent toast display time from all categories (informational,
        /// promotional, functional) and GMA history, then verifies if the specified spacing period
        /// has passed to allow the next message.
        /// </summary>
        /// <param name="spacing">The required time interval between messages</param>
        /// <param name="windowPeriod">The observation period for which to check</param>
        /// <returns>True if sufficient time has passed to allow a new message, false otherwise</returns>
        internal bool IsGlobalOobeMessageSpacingValid(TimeSpan spacing, TimeSpan windowPeriod)
        {
            // Spacing is first capped at the window period and then floored at
            // MessageProcessingInterval. The floor is applied last, so it wins when the window is
            // shorter than the interval. Example: spacing 2 days with a 1-day window becomes 1
            // day.
            if (spacing > windowPeriod) spacing = windowPeriod;
            if (spacing < MessageProcessingInterval) spacing = MessageProcessingInterval;

            var messageHistoryProvider = UtilityProvider.Instance.Get<IMessageHistoryProvider>();

            // Get last shown time for each category
            var informationalLastTime = messageHistoryProvider.GetToastLastShownTime("informational");
            var promotionalLastTime = messageHistoryProvider.GetToastLastShownTime("promotional");
            var functionalLastTime = messageHistoryProvider.GetToastLastShownTime("functional");

            // Parse and find the latest timestamp across all categories
            DateTime? lastShownTime = null;

            // Empty or unparseable stored times are skipped rather than failing the check, and the
            // latest parsed time is kept.
            if (!string.IsNullOrEmpty(informationalLastTime) && DateTime.TryParse(informationalLastTime, out DateTime infoTime))
            {
                // Comparing against a null DateTime? gives false, so the explicit null test is
                // what lets the first parsed time be taken.
                lastShownTime = lastShownTime == null || infoTime > lastShownTime ? infoTime : lastShownTime;
            }

            if (!string.IsNullOrEmpty(promotionalLastTime) && DateTime.TryParse(promotionalLastTime, out DateTime promoTime))
            {
                lastShownTime = lastShownTime == null || promoTime > lastShownTime ? promoTime : lastShownTime;
            }

            if (!string.IsNullOrEmpty(functionalLastTime) && DateTime.TryParse(functionalLastTime, out DateTime functTime))
            {
                lastShownTime = lastShownTime == null || functTime > lastShownTime ? functTime : lastShownTime;
            }

            // Also check GMA history for the latest display time
            var gmaLastTime = UtilityProvider.Instance.Get<GMAHistoryManager>().GetGMALatestTimestamp(windowPeriod);
            // When GMA has no timestamp, the latest category time stands alone.
            if (gmaLastTime.HasValue)
            {
                lastShownTime = lastShownTime == null || gmaLastTime.Value > lastShownTime ? gmaLastTime.Value : lastShownTime;
            }

            // With no display found anywhere, spacing counts as met. Otherwise the next message
            // waits until the last time plus spacing. Example: last display at 10:00, spacing 4
            // hours and now 13:00 gives 14:00 > 13:00, so false.
            if (lastShownTime != null)
            {
                if (lastShownTime.Value.Add(spacing) > DateTime.Now)
                {
                    PluginHostSingleton.LogDebug($"Global OOBE spacing between messages not met. Required spacing: {XmlConvert.ToString(spacing)}, Last message time: {lastShownTime.Value}", nameof(IsGlobalOobeMessageSpacingValid));
                    return false;
                }
            }

            PluginHostSingleton.LogDebug($"Global OOBE spacing requirement met. Required: {XmlConvert.ToString(spacing)}, Last message: {lastShownTime?.ToString() ?? "None"}", nameof(IsGlobalOobeMessageSpacingValid));
            return true;
        }
        // Check whether the time spacing between the same category messages is allowed or not.
        internal bool IsCategoryMessageSpacingValid(string category, TimeSpan spacing, TimeSpan windowPeriod, string lastToastShownTime)
        {
            // Same clamping as the OOBE spacing check: cap at the window period first, then floor
            // at MessageProcessingInterval.
            if (spacing > windowPeriod) spacing = windowPeriod;
            if (spacing < MessageProcessingInterval) spacing = MessageProcessingInterval;

            // An empty or unparseable last-shown time counts as no earlier display, so the check
            // passes.
            if (!string.IsNullOrEmpty(lastToastShownTime))
            {
                if (DateTime.TryParse(lastToastShownTime, out DateTime lastTime))
                {
                    if (lastTime.Add(spacing) > DateTime.Now)
                    {
                        PluginHostSingleton.LogDebug("Time spacing between messages not met for messageDigest.Category: " + category + ", spacing: " + XmlConvert.ToString(spacing) + ", LastShownTime: " + lastToastShownTime, nameof(IsCategoryMessageSpacingValid));
                        return false;
                    }
                }
            }
            
            return true;
        }

        /// <summary>
        /// Checks stop at the first failure. On-demand requests still fail for an invalid or
        /// disabled category, but they skip the OOBE delay, the window cap and the spacing.
        /// </summary>
        public bool IsAllowedByCategoryDisplayPolicy(Message message, bool onDemand)
        {
            string category = message.Category;
            // When called from EvaluateMessage, a null Criteria or Associations throws here and
            // the caller turns that into an ineligible result.
            List<string> gmaIds = message.Criteria.Associations.OnlyShowAfterRevokedInVantage;
            // The null-conditional chain treats a missing AppSetting, Settings or General the same
            // as a missing DisplayPolicy; then only on-demand requests pass, before any category
            // checks.
            if (UtilityProvider.Instance.Get<AppSetting>()?.Settings?.General?.DisplayPolicy == null)
            {
                PluginHostSingleton.LogDebug($"DisplayPolicy is not defined only ondDemand messages will be displayed onDemand: {onDemand}", nameof(IsAllowedByCategoryDisplayPolicy));
                return onDemand;
            }

            var messageHistoryProvider = UtilityProvider.Instance.Get<IMessageHistoryProvider>();

            // This count only feeds the log message written when the per-category window limit is
            // reached.
            int categoryToastDisplayCount = messageHistoryProvider.GetToastDisplayCount(category, string.Empty, new List<string>());
            var displayPolicyProvider = UtilityProvider.Instance.Get<IDisplayPolicyProvider>();

            // An unrecognised category is rejected without a log entry here.
            if (!displayPolicyProvider.IsValidDisplayCategory(category, out DisplayCategory displayCategory))
            {
                return false;
            }

            if (displayCategory.disable)
            {
                PluginHostSingleton.LogDebug("for DisplayCategory: " + category + " the messages are disabled", nameof(IsAllowedByCategoryDisplayPolicy));
                return false;
            }

            if (onDemand)
            {
                return true;
            }

            // The provider picks which policy fields apply; IsOOBEMode on the result switches both
            // the cap and the spacing to counting across categories.
            DisplayPolicyFields activeFields = displayPolicyProvider.GetActiveDisplayPolicyFields(displayCategory);
            var daysSinceOobe = UtilityProvider.Instance.Get<CustomTags>().GetDaysSinceOobe();
            TimeSpan oobeDelay = TimeSpan.Zero;

            if (displayCategory.oobeDelay != null)
            {
                try
                {
                    // XmlConvert parses an ISO 8601 duration such as P7D. On a bad format the
                    // delay stays TimeSpan.Zero, which turns the delay check off.
                    oobeDelay = XmlConvert.ToTimeSpan(displayCategory.oobeDelay);
                }
                catch
                {
                    PluginHostSingleton.LogError($"Invalid timespan, using default timespan for Oobe delay", nameof(IsAllowedByCategoryDisplayPolicy));
                }
            }

            // A value of -1 skips the delay check. Only the whole-day part of the delay counts, so
            // PT12H gives 0 days and never blocks. Example: delay P7D with daysSinceOobe 3 gives 3
            // < 7, so false.
            if (daysSinceOobe != -1 && daysSinceOobe < oobeDelay.Days)
            {
                PluginHostSingleton.LogDebug($"For DisplayCategory:{category} oobeDelay:{oobeDelay.Days} was not reached daysSinceOobe: {daysSinceOobe}", nameof(IsAllowedByCategoryDisplayPolicy));
                return false;
            }

            // The fallbacks come from the global OOBE defaults in OOBE mode and from the category
            // defaults otherwise. They are used when the policy's own value cannot be converted.
            var backupWindowPeriod = activeFields.IsOOBEMode ? XmlConvert.ToTimeSpan(GlobalDisplayPolicy.DefaultOobeObservationPeriod) : XmlConvert.ToTimeSpan(DisplayCategory.DefaultwindowPeriod);
            var backupSpacing = activeFields.IsOOBEMode ? XmlConvert.ToTimeSpan(GlobalDisplayPolicy.DefaultOobeSpacing) : XmlConvert.ToTimeSpan(DisplayCategory.DefaultSpacing);
            TimeSpan windowPeriodTimespan = Utils.Utils.TryConvertToTimeSpan(activeFields.WindowPeriod, backupWindowPeriod, nameof(activeFields.WindowPeriod));

            bool windowPeriodEligible = false;

            if (activeFields.IsOOBEMode)
            {
                windowPeriodEligible = DoesGlobalOobeWindowsAllowsAnyMoreMessages(windowPeriodTimespan, activeFields.WindowMaxDisplayCount, gmaIds);
                if (!windowPeriodEligible)
                {
                    PluginHostSingleton.LogDebug($"Global OOBE message limit reached across all categories. Global max display count: {activeFields.WindowMaxDisplayCount}", nameof(IsAllowedByCategoryDisplayPolicy));
                }
            }
            else
            {
                windowPeriodEligible = IsWindowPeriodMatch(category, windowPeriodTimespan, activeFields.WindowMaxDisplayCount, gmaIds);
                if (!windowPeriodEligible)
                {
                    PluginHostSingleton.LogDebug($"the limit was reached of messages for messageDigest.Category:{category} " +
                                               $"categoryToastDisplayCount: {categoryToastDisplayCount} " +
                                               $"activeFields.WindowMaxDisplayCount: {activeFields.WindowMaxDisplayCount}", nameof(IsAllowedByCategoryDisplayPolicy));
                }
            }

            if (!windowPeriodEligible)
            {
                return false;
            }

            // Spacing is resolved only after the window cap has passed.
            TimeSpan spacing = Utils.Utils.TryConvertToTimeSpan(activeFields.Spacing, backupSpacing, nameof(activeFields.Spacing));

            // A custom category spacing overrides the policy spacing in both modes and falls back
            // to the same default when it cannot be parsed.
            if (CustomSettings.Instance.TryGetCategoryMessageSpacing(out string customSpacing) && !string.IsNullOrEmpty(customSpacing))
            {
                PluginHostSingleton.LogDebug($"CustomSetting Enabled, Try using custom spacing for messageDigest.Category: {category}, Custom spacing: {customSpacing}", nameof(IsAllowedByCategoryDisplayPolicy));
                spacing = Utils.Utils.TryConvertToTimeSpan(customSpacing, backupSpacing, nameof(customSpacing));
            }

            bool spacingEligible = false;

            if (activeFields.IsOOBEMode)
            {
                // OOBE spacing is measured from the latest display in any category or in GMA
                // history. Otherwise it is measured from this category's last shown time within
                // the window.
                spacingEligible = IsGlobalOobeMessageSpacingValid(spacing, windowPeriodTimespan);
            }
            else
            {
                string categoryLastShownTime = messageHistoryProvider.GetLastShownTime(category, windowPeriodTimespan);
                spacingEligible = IsCategoryMessageSpacingValid(category, spacing, windowPeriodTimespan, categoryLastShownTime);
            }

            if (!spacingEligible)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs the repeat check and then the category policy. Null input and exceptions return an
        /// ineligible result with StatusType None, and a policy failure is reported as
        /// DelayedByPolicy.
        /// </summary>
        public MessageEvaluationResult EvaluateMessage(Message message, EvaluateParams evaluateParams)
        {
            try
            {
                if (message == null)
                {
                    PluginHostSingleton.LogDebug("Message digest is null.", nameof(EvaluateMessage));
                    return new MessageEvaluationResult(false)
                    {
                        StatusType = TelemetryUtils.MessageStatusType.None
                    };
                }

                IMessageHistoryProvider messageHistoryProvider = UtilityProvider.Instance.Get<IMessageHistoryProvider>();
                // The provider's result is returned unchanged, so its failure and telemetry fields
                // reach the caller.
                MessageEvaluationResult isEligible = messageHistoryProvider.ShouldRepeatTheMessage(message, evaluateParams.OnDemand);
                if (!isEligible.IsEligible)
                {
                    return isEligible;
                }

                if (!IsAllowedByCategoryDisplayPolicy(message, evaluateParams.OnDemand))
                {
                    PluginHostSingleton.LogDebug("messageDigest.Category: " + message.Category + " is not match with config values for this category", nameof(EvaluateMessage));
                    // Marked IsOneTimeRecord false, unlike the user-preference rejections, which
                    // set it true.
                    return new MessageEvaluationResult(false)
                    {
                        NotDisplayReason = NotDisplayReason.CategoryPolicy,
                        FailureReason = FailureReason.categoryPolicyFailure,
                        StatusType = TelemetryUtils.MessageStatusType.DelayedByPolicy,
                        IsOneTimeRecord = false
                    };
                }
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogDebug("Exception occured when evaluating History " + ex.Message, nameof(EvaluateMessage));
                return new MessageEvaluationResult(false)
                {
                    StatusType = TelemetryUtils.MessageStatusType.None
                };
            }
            return new MessageEvaluationResult(true);
        }

        /// <summary>
        /// Implemented explicitly, so GetType on a variable of the class type still returns the
        /// runtime Type; only calls through IMessageEvaluator return the evaluator kind.
        /// </summary>
        EvaluatorType IMessageEvaluator.GetType()
        {
            return EvaluatorType.MessageHistory;
        }
    }
}
