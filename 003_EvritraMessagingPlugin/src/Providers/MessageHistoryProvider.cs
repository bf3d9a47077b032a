/*
 * Computes a toast's display history from the messaging registry and GMA history, and decides
 * whether a message may be shown again. Display count and last-shown lookups first expand a
 * message id into every id it borrows history from, following the digest's UseHistoryOfMessage
 * links. They then query the registry for that whole set. For promotional content the GMA counts
 * and timestamps are merged in. UpdateToastDisplayedCount writes the records the other methods
 * read, and ShouldRepeatTheMessage combines count, maximum and minimum spacing into a show or
 * suppress result. Collaborators come from UtilityProvider.Instance, so that provider must be
 * constructed first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using Evritra.MessagingPlugin.Applicability;
using Evritra.MessagingPlugin.DigestHandler;
using Evritra.MessagingPlugin.GMA;
using Evritra.MessagingPlugin.Telemetry;
using Evritra.MessagingPlugin.Utils;
using PluginUtilities;

namespace Evritra.MessagingPlugin.Providers
{
    public class MessageHistoryProvider : IMessageHistoryProvider
    {
        /// <summary>
        /// Walks the history links depth first and returns the starting id followed by every
        /// reachable id in visit order. For example, A linking to B and C, with B linking back to
        /// A, yields A, B, C. An id with no digest is still included but ends that branch.
        /// </summary>
        internal List<string> GetHistoryAssociatedIds(string messageId)
        {
            // The list keeps visit order for the result; the set holds the same ids and stops
            // cycles and duplicates.
            var idSeen = new List<string>();
            var visited = new HashSet<string>();

            void Traverse(string currentId)
            {
                if (visited.Contains(currentId))
                {
                    return;
                }

                visited.Add(currentId);
                idSeen.Add(currentId);

                var digest = UtilityProvider.Instance.Get<DigestManager>().FindMessage(currentId, null);
                if (digest == null)
                {
                    return;
                }

                foreach (string relatedId in digest.Criteria.Associations.UseHistoryOfMessage)
                {
                    Traverse(relatedId);
                }
            }

            Traverse(messageId);

            return idSeen;
        }

        public int GetGmaMessagingHistory(string category, List<string> gmaIds)
        {
            // Only the promotional category adds GMA history. The category test runs first, so
            // gmaIds is read only in that case and must then be non-null.
            if (string.Equals(category, "promotional", StringComparison.CurrentCultureIgnoreCase) && gmaIds.Count > 0)
            {
                var gmaManager = UtilityProvider.Instance.Get<GMAHistoryManager>();
                // Sums the per-id counts, so ids showing 2 and 1 give 3.
                return gmaIds.Sum(gmaId => gmaManager.GetDisplayedCount(gmaId));
            }
            return 0;
        }


        public int GetToastDisplayCount(string messageIdOrCategory, string category, List<string> gmaIds)
        {
            PluginHostSingleton.LogDebug($"Getting use history associations for {messageIdOrCategory}", nameof(GetToastDisplayCount));
            var idsToAssociates = GetHistoryAssociatedIds(messageIdOrCategory);
            PluginHostSingleton.LogDebug($"Use history associated ids for {messageIdOrCategory}: {string.Join(", ", idsToAssociates)}", nameof(GetToastDisplayCount));
            var toastDisplayCount = UtilityProvider.Instance.Get<MessagingRegistryManager>().GetToastDisplayCount(idsToAssociates);
            PluginHostSingleton.LogDebug($"display count from registry: {toastDisplayCount}", nameof(GetToastDisplayCount));
            // The GMA part depends only on the category argument, not on messageIdOrCategory.
            var totalToastDisplayCount = toastDisplayCount + GetGmaMessagingHistory(category, gmaIds);
            // A zero total becomes -1. Registry 0 plus GMA 0 returns -1, while registry 2 plus GMA
            // 1 returns 3.
            totalToastDisplayCount = totalToastDisplayCount == 0 ? -1 : totalToastDisplayCount;
            PluginHostSingleton.LogDebug($"Consolidated display count for {messageIdOrCategory}: {totalToastDisplayCount}", nameof(GetToastDisplayCount));
            return totalToastDisplayCount;
        }

        public string GetToastLastShownTime(string messageIdOrCategory)
        {
            PluginHostSingleton.LogDebug($"Getting use history associations for {messageIdOrCategory}", nameof(GetToastLastShownTime));
            var idsToAssociates = GetHistoryAssociatedIds(messageIdOrCategory);
            PluginHostSingleton.LogDebug($"Use history associated ids for {messageIdOrCategory}: {string.Join(", ", idsToAssociates)}", nameof(GetToastLastShownTime));
            var lastShownTime = UtilityProvider.Instance.Get<MessagingRegistryManager>().GetToastLastShownTime(idsToAssociates);
            PluginHostSingleton.LogDebug($"Latest last shown time for associated toasts: {lastShownTime}", nameof(GetToastLastShownTime));
            return lastShownTime;
        }

        public string GetLastShownTime(string category, TimeSpan windowPeriod)
        {
            // The category string goes through the same association walk and registry lookup used
            // for message ids.
            var lastShownDate = GetToastLastShownTime(category);
            // Ordinal comparison here, unlike the current-culture comparison in
            // GetGmaMessagingHistory.
            if (string.Equals(category, "promotional", StringComparison.OrdinalIgnoreCase))
            {
                var gmaLastShownDate = UtilityProvider.Instance.Get<GMAHistoryManager>().GetGMALatestTimestamp(windowPeriod);
                if (gmaLastShownDate.HasValue)
                {
                    var gmaDate = gmaLastShownDate.Value;
                    // The GMA timestamp replaces the registry value when the registry has none or
                    // an earlier one; the registry string is parsed with the invariant culture.
                    if (string.IsNullOrEmpty(lastShownDate) || DateTime.Parse(lastShownDate, CultureInfo.InvariantCulture) < gmaDate)
                    {
                        // Round-trip "o" format keeps the replacement readable by the same
                        // invariant parse.
                        lastShownDate = gmaDate.ToString("o", CultureInfo.InvariantCulture);
                        PluginHostSingleton.LogDebug($"gmaLastShownDate: {gmaDate}", nameof(GetLastShownTime));
                    }
                }
            }

            return lastShownDate;
        }

        public List<DateTime> GetTimestamps(string messageCategory)
        {
            string timestampsString = UtilityProvider.Instance.Get<MessagingRegistryManager>().GetTimeStampsForShownToast(messageCategory);
            var timestamps = new List<DateTime>();
            if (!string.IsNullOrEmpty(timestampsString))
            {
                // Entries are separated by semicolons. Any entry that does not parse with the
                // current culture, including an empty one from a trailing separator, is dropped
                // without logging.
                foreach (string timestampStr in timestampsString.Split(';'))
                {
                    if (DateTime.TryParse(timestampStr, out var timestamp))
                    {
                        timestamps.Add(timestamp);
                    }
                }
            }

            return timestamps;
        }

        public void UpdateToastDisplayedCount(Message messageDigest, bool onDemand)
        {
            PluginHostSingleton.LogDebug("Shown toast for :" + messageDigest.Id.ToString(), nameof(UpdateToastDisplayedCount));
            MessagingRegistryManager registryManager = UtilityProvider.Instance.Get<MessagingRegistryManager>();
            // Every show bumps the per-message count read by GetToastDisplayCount.
            registryManager.RecordToastDisplayCount(messageDigest.Id.ToString());
            // On-demand shows skip the category count and timestamps, so they never feed
            // GetTimestamps or GetLastShownToastTime.
            if (!onDemand)
            {
                registryManager.RecordToastDisplayCount(messageDigest.Category);
                registryManager.RecordTimeStampsForShownToast(messageDigest.Category);
            }
        }

        public bool IsMessageFulfilled(Message message)
        {
            // Resolves the provider through the service registry rather than this instance, so
            // whatever is registered under IMessageHistoryProvider answers.
            var historyManager = UtilityProvider.Instance.Get<IMessageHistoryProvider>();
            var telemetryUtils = UtilityProvider.Instance.Get<TelemetryUtils>();
            var toastDisplayCount = historyManager.GetToastDisplayCount(message.Id.ToString(), message.Category, message.Criteria.Associations.OnlyShowAfterRevokedInVantage);
            // Both must hold: the count has reached MaxDisplayCount and a Fulfilled status is
            // already logged. A never-shown toast reports -1 and fails the first test for any
            // non-negative maximum.
            return toastDisplayCount >= message.Criteria.MaxDisplayCount && telemetryUtils.IsTelemetryStatusLogged(TelemetryUtils.MessageStatusType.Fulfilled, message);
        }

        public DateTime GetLastShownToastTime()
        {
            var promotionalTimestamps = GetTimestamps("promotional");
            var informationalTimestamps = GetTimestamps("informational");
            var functionalTimestamps = GetTimestamps("functional");

            // Combine all timestamps into one list
            IEnumerable<DateTime> allTimestamps = promotionalTimestamps
                                                        .Concat(informationalTimestamps)
                                                        .Concat(functionalTimestamps);

            // Check if the list is empty
            if (!allTimestamps.Any())
            {
                // MinValue signals that none of the three categories has a recorded show.
                return DateTime.MinValue;
            }

            // Find the maximum (latest) timestamp
            return allTimestamps.Max();
        }

        /// <summary>
        /// Checks run in a fixed order: on-demand passes, then no history passes, then reaching the
        /// maximum blocks, then a missing last-shown time passes, and finally the minimum spacing
        /// decides.
        /// </summary>
        public MessageEvaluationResult ShouldRepeatTheMessage(Message message, bool onDemand)
        {
            if (onDemand)
            {
                return new MessageEvaluationResult(true);
            }
            PluginHostSingleton.LogDebug($"Checking the repetition rules for toast: {message.Id}", nameof(ShouldRepeatTheMessage));
            var messageHistoryProvider = UtilityProvider.Instance.Get<IMessageHistoryProvider>();
            int toastDisplayCount = messageHistoryProvider.GetToastDisplayCount(message.Id.ToString(), message.Category, message.Criteria.Associations.OnlyShowAfterRevokedInVantage);
            PluginHostSingleton.LogDebug($"Toast display count {toastDisplayCount}", nameof(ShouldRepeatTheMessage));
            // Catches the -1 no-history value from GetToastDisplayCount as well as 0.
            if (toastDisplayCount < 1)
            {
                PluginHostSingleton.LogDebug("Displaying toast for the first time", nameof(ShouldRepeatTheMessage));
                return new MessageEvaluationResult(true);
            }
            if (toastDisplayCount >= message.Criteria.MaxDisplayCount)
            {
                PluginHostSingleton.LogDebug($"Toast shown required times. Toast display count: {toastDisplayCount} and Max Display Count {message.Criteria.MaxDisplayCount}", nameof(ShouldRepeatTheMessage));
                var result = new MessageEvaluationResult(false);
                // The reason is set only when GMA history alone reaches the maximum. With max 3,
                // registry 1 and GMA 3 give the reason; registry 3 and GMA 0 do not.
                if (messageHistoryProvider.GetGmaMessagingHistory(message.Category, message.Criteria.Associations.OnlyShowAfterRevokedInVantage) >= message.Criteria.MaxDisplayCount)
                {
                    result.NotDisplayReason = "fulfilledByVantage";
                }
                result.StatusType = TelemetryUtils.MessageStatusType.Fulfilled;
                return result;
            }
            // Last-shown time uses the message id's associations only; GMA timestamps are not
            // considered here.
            string lastShownDate = messageHistoryProvider.GetToastLastShownTime(message.Id.ToString());

            if (string.IsNullOrEmpty(lastShownDate))
            {
                PluginHostSingleton.LogDebug("Displaying toast since last display time was empty", nameof(ShouldRepeatTheMessage));
                return new MessageEvaluationResult(true);
            }
            // Falls back to Criteria.DefaultMinTimeSpanBetween, parsed as an XML duration, when
            // the message's own value can't be converted.
            TimeSpan minTimeSpanBetween = Utils.Utils.TryConvertToTimeSpan(message.Criteria.MinTimespanBetween, XmlConvert.ToTimeSpan(Criteria.DefaultMinTimeSpanBetween), nameof(message.Criteria.MinTimespanBetween));
            // Last shown at 10:00 with one-day spacing passes at or after 10:00 next day. An
            // unparseable last-shown string fails this test and reaches the suppress result.
            if (DateTime.TryParse(lastShownDate, out DateTime lastShown) && (lastShown.Add(minTimeSpanBetween) <= DateTime.Now))
            {
                PluginHostSingleton.LogDebug("Minimum time between toasts is elapsed", nameof(ShouldRepeatTheMessage));
                return new MessageEvaluationResult(true);
            }
            PluginHostSingleton.LogDebug($"Not displaying toast since spacing hasn't elapsed. Message id: {message.Id}", nameof(ShouldRepeatTheMessage));
            // StatusType None marks a spacing-based skip, distinct from the Fulfilled status set
            // when the maximum is reached.
            return new MessageEvaluationResult(false)
            {
                StatusType = TelemetryUtils.MessageStatusType.None
            };
        }
    }
}
