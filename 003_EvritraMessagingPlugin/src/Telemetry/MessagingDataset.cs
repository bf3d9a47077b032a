/*
 * Builds telemetry ItemEvents for one fixed messaging dataset and reads stored events back to tell
 * whether a message status was already recorded. The two logging methods fill their item-specific
 * fields, call CreateMessagingDataset for the shared dataset fields and then hand the event to the
 * provider. The three lookups each fetch the dataset's whole event list through the same provider
 * and inspect the Id and Status entries of ItemData. The provider chosen in the constructor is the
 * only state shared between calls. Both logging methods and two of the lookups catch exceptions
 * and log them, so their callers see a no-op or false.
 */
using Evritra.Udc.Common;
using Evritra.Udc.TelemetrySdk;
using Evritra.Udc.TelemetrySdk.datasets;
using Evritra.PluginUtilities;
using PluginUtilities;
using System.ComponentModel;
using System;
using System.Collections.Generic;
using System.Linq;
using static Evritra.MessagingPlugin.Telemetry.MessagingDataset;
using Microsoft.Win32;

namespace Evritra.MessagingPlugin.Telemetry
{
    public class MessagingDataset
    {
        /// <summary>
        /// Assigned only in the constructor and used by every logging and lookup method.
        /// </summary>
        private IEventDataLoggingProvider _loggingProvider;
        /// <summary>
        /// Parsed on each use. Events are written and queried under this id, so changing it hides
        /// every previously stored record from the lookups.
        /// </summary>
        private readonly string datasetId = "7C1F9721-2D5C-44F7-AB64-FA4545A7BA0B";
        private readonly string messageActionId = "0EE84FCF-1C32-469C-BDD4-BE4C093F0A21";
        /// <summary>
        /// Serves both as the ItemId and as the Id entry of the digest-not-available event.
        /// </summary>
        private readonly string digestNotAvailableID = "2EEFA2AD-846C-41CE-B2CA-1ED8B6E0B31C";
        private readonly string messageSourceId = "0F9C839C-B366-47FC-9251-97B675DC39BB";

        private readonly string datasetName = "Messaging";
        private readonly string messageActionEventName = "MessageAction";
        private readonly string digestNotAvailableitemEventName = "DigestNotAvailable";
        private readonly string sourceComponent = "udc/Messaging";

        /// <summary>
        /// Every field is a string, counts and flags included, and unset fields are null.
        /// LogTelemetryEventWithDigestDetails decides for each field whether a null or empty value
        /// is still written.
        /// </summary>
        public struct MessagingActionItemData
        {
            public string name;
            public string id;
            public string category;
            public string trigger;
            public string isSilent;
            public string status;
            public string displayResult;
            public string totalDisplayCount;
            public string notDisplayReason;
            public string variantId;
            public string actionType;
            public string actionId;
            public string country;
            public string language;
            public string initiative;
        }

        /// <summary>
        /// A null argument selects the default EventDataLoggingProvider, so a caller may inject its
        /// own provider or otherwise get the shared-lock implementation.
        /// </summary>
        public MessagingDataset(IEventDataLoggingProvider loggingProvider = null)
        {
            if (loggingProvider == null)
            {
                _loggingProvider = new EventDataLoggingProvider();
            }
            else
            {
                _loggingProvider = loggingProvider;
            }
        }

        /// <summary>
        /// Stamps the fields that every messaging event shares and clears the three context ids.
        /// ItemId, ItemName and ItemData are left as the caller set them.
        /// </summary>
        private void CreateMessagingDataset(ref ItemEvent itemEvent)
        {
            PluginHostSingleton.LogMessage(LogSeverity.Info, $"CreateMessagingDataset enter");

            itemEvent.DatasetId = Guid.Parse(datasetId);
            itemEvent.DatasetName = datasetName;
            itemEvent.SourceComponent = sourceComponent;
            itemEvent.SchemaVer = "2.0";
            itemEvent.ItemContextId = null;
            itemEvent.DeviceContextId = null;
            itemEvent.DatasetContextId = null;
            // The recorded time comes from the local clock, not UTC.
            DateTime currenttime = DateTime.Now;
            // Drops the sub-second part while keeping Kind, so 10:15:07.842 becomes 10:15:07.000.
            // Events logged within the same second therefore share an ItemTime, which
            // IsLastLoggedTelemetryStatusForMessage treats as a tie for the latest event.
            currenttime = new DateTime(currenttime.Ticks - (currenttime.Ticks % TimeSpan.TicksPerSecond), currenttime.Kind);
            itemEvent.ItemTime = currenttime;
            itemEvent.Source = Guid.Parse(messageSourceId);

            PluginHostSingleton.LogMessage(LogSeverity.Info, $"CreateMessagingDataset exit");
        }

        /// <summary>
        /// Writes one MessageAction event built from the struct. Name, Id, IsSilent, Status,
        /// Initiative, Country and Language are always present as keys, and every other field is
        /// added only when it is non-empty. Any exception, including one from the provider, is
        /// logged at Info and swallowed, so the caller cannot tell whether the write happened.
        /// </summary>
        public virtual void LogTelemetryEventWithDigestDetails(MessagingActionItemData messagingActionItemData)
        {
            PluginHostSingleton.LogMessage(LogSeverity.Info, $"LogTelemetryEvent enter");
            try
            {
                ItemEvent itemEvent = new ItemEvent();
                itemEvent.ItemId = Guid.Parse(messageActionId);
                itemEvent.ItemName = messageActionEventName;
                CreateMessagingDataset(ref itemEvent);
                PluginHostSingleton.LogMessage(LogSeverity.Info, $"LogTelemetryEvent: Add item data");
                // Id is upper-cased, and a null Id stays null. The lookups compare Id ignoring
                // case, so either casing still matches.
                itemEvent.ItemData = new Dictionary<string, object>
                        {
                            { "Name", messagingActionItemData.name },
                            { "Id", messagingActionItemData.id?.ToUpper() },
                            { "IsSilent", messagingActionItemData.isSilent },
                            { "Status", messagingActionItemData.status }
                        };

                // Empty fields are skipped, so a key missing from a stored event means that field
                // was null or empty when it was logged.
                if (!string.IsNullOrEmpty(messagingActionItemData.trigger))
                {
                    itemEvent.ItemData.Add("Trigger", messagingActionItemData.trigger);
                }

                if (!string.IsNullOrEmpty(messagingActionItemData.category))
                {
                    itemEvent.ItemData.Add("Category", messagingActionItemData.category);
                }

                // Initiative is always written, with null turned into an empty string.
                itemEvent.ItemData.Add("Initiative", messagingActionItemData.initiative ?? "");

                if (!string.IsNullOrEmpty(messagingActionItemData.displayResult))
                {
                    itemEvent.ItemData.Add("DisplayResult", messagingActionItemData.displayResult);
                }

                if (!string.IsNullOrEmpty(messagingActionItemData.totalDisplayCount))
                {
                    itemEvent.ItemData.Add("TotalDisplayCount", messagingActionItemData.totalDisplayCount);
                }

                if (!string.IsNullOrEmpty(messagingActionItemData.notDisplayReason))
                {
                    itemEvent.ItemData.Add("NotDisplayReason", messagingActionItemData.notDisplayReason);
                }

                if (!string.IsNullOrEmpty(messagingActionItemData.variantId))
                {
                    itemEvent.ItemData.Add("VariantId", messagingActionItemData.variantId?.ToUpper());
                }

                if (!string.IsNullOrEmpty(messagingActionItemData.actionType))
                {
                    itemEvent.ItemData.Add("ActionType", messagingActionItemData.actionType);
                }

                if (!string.IsNullOrEmpty(messagingActionItemData.actionId))
                {
                    itemEvent.ItemData.Add("ActionId", messagingActionItemData.actionId);
                }

                // Country and Language are added even when null, so the keys exist with null
                // values.
                itemEvent.ItemData.Add("Country", messagingActionItemData.country);
                itemEvent.ItemData.Add("Language", messagingActionItemData.language);

                if(_loggingProvider != null)
                {
                    _loggingProvider.LogEvent(itemEvent);
                    PluginHostSingleton.LogMessage(LogSeverity.Info, $"Logged itemevent");
                }
            }
            catch (Exception e)
            {
                PluginHostSingleton.LogMessage(LogSeverity.Info, $"Exception occured while logging telemetry: " + e.Message);
            }
        }

        /// <summary>
        /// Returns true as soon as any stored event in the dataset has an Id equal to messageId and
        /// a Status equal to itemDataKeyValue, ignoring case; the age and order of events don't
        /// matter. For example, with stored events (ABC, Shown) and (ABC, Dismissed), asking for
        /// (abc, shown) gives true and asking for (abc, clicked) gives false. An empty list, no
        /// match or an exception all give false.
        /// </summary>
        public virtual bool RecordFoundInDB(string itemDataKeyValue, string messageId)
        {
            try
            {
                PluginHostSingleton.LogMessage(LogSeverity.Info, $"RecordFoundInDB enter");
                // No date or source filter is passed, so the whole stored history of the dataset
                // is scanned.
                List<ItemEvent> itemEvents = _loggingProvider.GetItemEvents(Guid.Parse(datasetId));
                if (itemEvents.Count != 0)
                {
                    foreach (ItemEvent itemEvent in itemEvents)
                    {
                        // TryGetValue leaves the value null when the key is absent, so
                        // ?.ToString() yields null and the check below skips that event.
                        itemEvent.ItemData.TryGetValue("Status", out var statusValue);
                        var itemDataValue = statusValue?.ToString();
                        itemEvent.ItemData.TryGetValue("Id", out var idValue);
                        var messageIdValue = idValue?.ToString();
                        if (string.IsNullOrEmpty(itemDataValue) || string.IsNullOrEmpty(messageIdValue))
                        {
                            PluginHostSingleton.LogMessage(LogSeverity.Info, $"Status or Id is empty");
                        }
                        else
                        {
                            if(string.Equals(messageIdValue, messageId, StringComparison.OrdinalIgnoreCase) && string.Equals(itemDataValue, itemDataKeyValue, StringComparison.OrdinalIgnoreCase))
                            {
                                PluginHostSingleton.LogMessage(LogSeverity.Info, $" Record with same itemdata key is found in db");
                                return true;
                            }
                        }
                    }
                }
                else
                {
                    PluginHostSingleton.LogMessage(LogSeverity.Info, $"RecordFoundInDB empty list");
                }
                PluginHostSingleton.LogMessage(LogSeverity.Info, $"RecordFoundInDB exit");
            }
            catch (Exception e)
            {
                PluginHostSingleton.LogMessage(LogSeverity.Info, $"Exception occured in RecordFoundInDB: " + e.Message);
            }
            return false;
        }

        /// <summary>
        /// Writes a marker event with a fixed ItemName and ItemId and no Status entry, so
        /// RecordFoundInDB never matches it. It does not check for an earlier marker;
        /// IsDigestNotAvailableEventLogged answers whether one exists. Failures are logged and
        /// swallowed.
        /// </summary>
        public virtual void LogTelemetryWhenDigestNotAvailable()
        {
            PluginHostSingleton.LogMessage(LogSeverity.Info, $"LogTelemetryEvent enter");
            try
            {
                ItemEvent itemEvent = new ItemEvent();
                itemEvent.ItemId = Guid.Parse(digestNotAvailableID);
                itemEvent.ItemName = digestNotAvailableitemEventName;
                itemEvent.ItemData = new Dictionary<string, object>
                        {
                            { "Id", digestNotAvailableID },
                        };
                CreateMessagingDataset(ref itemEvent);

                if (_loggingProvider != null)
                {
                    _loggingProvider.LogEvent(itemEvent);
                    PluginHostSingleton.LogMessage(LogSeverity.Info, $"Logged itemevent");
                }
            }
            catch (Exception e)
            {
                PluginHostSingleton.LogMessage(LogSeverity.Info, $"Exception occured while logging telemetry: " + e.Message);
            }
        }

        /// <summary>
        /// Returns true if any stored event in the dataset carries both the marker's ItemName and
        /// its ItemId. An empty list, no match or an exception returns false.
        /// </summary>
        public bool IsDigestNotAvailableEventLogged()
        {
            try
            {
                PluginHostSingleton.LogMessage(LogSeverity.Info, $"IsDigestNotAvailableEventLogged enter");

                var itemEvents = _loggingProvider.GetItemEvents(Guid.Parse(datasetId));
                foreach (var itemEvent in itemEvents)
                {
                    if(itemEvent.ItemName == digestNotAvailableitemEventName  && itemEvent.ItemId == Guid.Parse(digestNotAvailableID))
                    {
                        PluginHostSingleton.LogMessage(LogSeverity.Info, $"DigestNotAvailable event found in db");
                        return true;
                    }
                }
                PluginHostSingleton.LogMessage(LogSeverity.Info, $"DigestNotAvailable event not found in db");
            }
            catch(Exception e)
            {
                PluginHostSingleton.LogMessage(LogSeverity.Info, $"Exception in IsDigestNotAvailableEventLogged: " + e.Message);
            }
            return false;
        }

        /// <summary>
        /// Asks whether the newest event for messageId has the given Status, so only the latest
        /// state counts, unlike in RecordFoundInDB. For example, with events for ABC of Shown at
        /// 10:00:00 and Dismissed at 10:05:00, asking for Dismissed gives true and asking for Shown
        /// gives false. If several events tie for the newest second, a match on any one of them
        /// gives true.
        /// </summary>
        internal bool IsLastLoggedTelemetryStatusForMessage(string itemDataKeyValue, string messageId)
        {
            PluginHostSingleton.LogDebug($"IsLastLoggedTelemetry enter checking " + itemDataKeyValue, nameof(IsLastLoggedTelemetryStatusForMessage));
            var itemEvents = _loggingProvider.GetItemEvents(Guid.Parse(datasetId));

            if (itemEvents.Count != 0)
            {
                // Filter to only include events with 'Id' equal to messageId
                var filteredEvents = itemEvents.Where(e =>
                    e.ItemData != null &&
                    e.ItemData.TryGetValue("Id", out var idObj) &&
                    idObj != null && string.Equals(idObj.ToString(), messageId, StringComparison.OrdinalIgnoreCase));

                // filteredEvents is a deferred query, so it runs twice over the same list: here to
                // find the newest ItemTime, and below for the Status test. With no events for the
                // message, latestTimestamp is null, no ItemTime equals it and the method returns
                // false.
                var latestTimestamp = filteredEvents.OrderByDescending(e => e.ItemTime)
                                                  .FirstOrDefault()?.ItemTime;

                // Only events whose ItemTime equals the newest one are checked. ItemData is
                // non-null here because the filter above already required it.
                if (filteredEvents
                    .Where(e => e.ItemTime == latestTimestamp &&
                                e.ItemData.TryGetValue("Status", out var statusObj) &&
                                statusObj != null &&
                                itemDataKeyValue.Equals(statusObj.ToString(), StringComparison.OrdinalIgnoreCase))
                    .FirstOrDefault() != null)
                {
                    PluginHostSingleton.LogMessage(LogSeverity.Info, $"Latest event status matches " + itemDataKeyValue);
                    return true;
                }

                PluginHostSingleton.LogMessage(LogSeverity.Info, $"Latest event status does not match " + itemDataKeyValue);
            }
            else
            {
                PluginHostSingleton.LogMessage(LogSeverity.Info, $"IsLastLoggedTelemetry empty list");
            }

            return false;
        }
    }
}
