/*
 * Finds messages whose latest 'Displayed' event was never followed by a 'Completed' event, and
 * logs a made-up 'Completed' event with DisplayResult 'Timeout' for each one. It reads the
 * dataset's item events with the stop date set to the last boot time, groups them by the Id value
 * in ItemData, and checks each group on its own. The new events are written back through the same
 * provider that supplied the events.
 */
using Evritra.MessagingPlugin.Telemetry;
using Evritra.Udc.TelemetrySdk.datasets;
using PluginUtilities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evritra.MessagingPlugin.Utils
{
    public class MessageHistoryUtils
    {
        /// <summary>
        /// Parsed by Guid.Parse on every call, it selects the dataset whose item events are read.
        /// </summary>
        private const string _datasetIdForSmartMessage = "7C1F9721-2D5C-44F7-AB64-FA4545A7BA0B";

        /// <summary>
        /// This function reads ecosystem-read back telemetry data and will add a 'Completed' event
        /// for messages that are still in 'Displayed' state.
        /// </summary>
        /// <param name="lastBootTime"></param>
        internal static void LogTimeOutStatusForInCompleteMessages(DateTime lastBootTime, IEventDataLoggingProvider eventDataLoggingProvider)
        {
            var datasetId = Guid.Parse(_datasetIdForSmartMessage);
            var itemEvents = eventDataLoggingProvider.GetItemEvents(datasetId, stopDate: new Udc.Common.Date(lastBootTime));

            // Group by item id.
            Dictionary<string, List<ItemEvent>> itemEventsById = new Dictionary<string, List<ItemEvent>>();

            foreach (var ev in itemEvents)
            {
                // Events with no ItemData, no Id entry or a null Id are skipped. The Id is
                // compared by its string form, so different object types with the same text fall
                // into one group.
                if (ev.ItemData != null && ev.ItemData.TryGetValue("Id", out var idObj) && idObj != null)
                {
                    var id = idObj.ToString();
                    if (!itemEventsById.ContainsKey(id))
                    {
                        itemEventsById[id] = new List<ItemEvent>();
                    }

                    itemEventsById[id].Add(ev);
                }
            }

            // For each item id, filter item events by status 'Displayed' and completed.
            foreach (var kvp in itemEventsById)
            {
                var id = kvp.Key;
                var messageList = kvp.Value;

                // Status is matched case-insensitively, and only the Displayed event with the
                // latest ItemTime counts. Example: Displayed at 10:00 and 12:00 and Completed at
                // 11:00 gives the 12:00 event, and since 11:00 is earlier a timeout is logged. A
                // Completed at exactly 12:00 would count, because the test below is >=.
                var displayedEvent = messageList
                    .Where(e => e.ItemData != null && e.ItemData.TryGetValue("Status", out var status) && (status != null && status.ToString().Equals("Displayed", StringComparison.OrdinalIgnoreCase)))
                    .OrderByDescending(e => e.ItemTime)
                    .FirstOrDefault();

                // If there's a 'Displayed' event with no a corresponding completed event
                if (displayedEvent != null && !messageList.Any(e => e.ItemData != null && e.ItemTime >= displayedEvent.ItemTime && e.ItemData.TryGetValue("Status", out var status) && (status != null && status.ToString().Equals("Completed", StringComparison.OrdinalIgnoreCase))))
                {
                    // Create an 'Completed' event.
                    var completedEvent = new ItemEvent()
                    {
                        DatasetId = displayedEvent.DatasetId,
                        DatasetName = displayedEvent.DatasetName,
                        ItemId = displayedEvent.ItemId,
                        ItemName = displayedEvent.ItemName,
                        ItemTime = DateTime.Now,
                        SchemaVer = displayedEvent.SchemaVer,
                        Source = displayedEvent.Source,
                        SourceComponent = displayedEvent.SourceComponent,
                        ItemData = new Dictionary<string, object>(displayedEvent.ItemData)
                    };

                    // The copied ItemData keeps every other field of the Displayed event, and only
                    // Status changes. The new event's ItemTime is the current local time, not the
                    // time of the Displayed event.
                    completedEvent.ItemData["Status"] = "Completed";
                    // ItemData is a copy of the displayed event's data, so checking the original's
                    // keys shows whether the copy already has DisplayResult. Either way the value
                    // ends up as 'Timeout'.
                    if(displayedEvent.ItemData.ContainsKey("DisplayResult"))
                    {
                        completedEvent.ItemData["DisplayResult"] = "Timeout";
                    }
                    else
                    {
                        completedEvent.ItemData.Add("DisplayResult", "Timeout");
                    }
                    // One event is logged for each Id that still has no completion at or after its
                    // latest display.
                    eventDataLoggingProvider.LogEvent(completedEvent);

                    PluginHostSingleton.LogDebug("Marked message as completed: Id=" + id, nameof(LogTimeOutStatusForInCompleteMessages));
                }
            }
        }
    }
}
