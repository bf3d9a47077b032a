// Stand-in for the maker's telemetry SDK (Evritra.Udc.TelemetrySdk.EventDataLogging): a
// persistent local event store. One folder (EVRITRA_TELEMETRY_DIR, by default
// <temp>/evritra-telemetry) holds one file per dataset, <dataset id>.jsonl, one event a line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Evritra.Udc.Common;
using Evritra.Udc.TelemetrySdk.datasets;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Evritra.Udc.TelemetrySdk
{
    /// <summary>
    /// Where an event came from: every event logged on this device through LogItemEvent is
    /// Evritra's; the default value asks for events of any source.
    /// </summary>
    public enum SourceType
    {
        All,
        Evritra
    }

    public class EventDataLogging
    {
        public const string DirectoryVariable = "EVRITRA_TELEMETRY_DIR";

        private static readonly object StoreLock = new object();

        // Strings in ItemData come back as the strings that were logged.
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            DateParseHandling = DateParseHandling.None,
            DateTimeZoneHandling = DateTimeZoneHandling.RoundtripKind
        };

        private readonly string _directory;

        private EventDataLogging(string directory)
        {
            _directory = directory;
        }

        public static EventDataLogging NewEventDataLogging()
        {
            var directory = Environment.GetEnvironmentVariable(DirectoryVariable);
            if (string.IsNullOrEmpty(directory))
            {
                directory = Path.Combine(Path.GetTempPath(), "evritra-telemetry");
            }
            return new EventDataLogging(directory);
        }

        /// <summary>Appends the event to its dataset's file.</summary>
        public void LogItemEvent(ref ItemEvent itemEvent)
        {
            var record = JObject.FromObject(itemEvent, JsonSerializer.Create(Settings));
            record["SourceType"] = SourceType.Evritra.ToString();
            lock (StoreLock)
            {
                Directory.CreateDirectory(_directory);
                File.AppendAllText(DatasetFile(itemEvent.DatasetId), record.ToString(Formatting.None) + "\n", new UTF8Encoding(false));
            }
        }

        /// <summary>
        /// The dataset's events, oldest logged first, whose ItemTime lies within the given bounds
        /// (each optional, inclusive) and whose source matches (All for any).
        /// </summary>
        public List<ItemEvent> GetItemEvents(Guid datasetId, Date startDate, Date stopDate, SourceType sourceType)
        {
            return ReadEvents(datasetId, sourceType)
                .Where(e => startDate == null || e.ItemTime.ToUniversalTime() >= startDate.Utc)
                .Where(e => stopDate == null || e.ItemTime.ToUniversalTime() <= stopDate.Utc)
                .ToList();
        }

        /// <summary>The dataset's latest event by ItemTime of that source, or null when none.</summary>
        public ItemEvent GetLastItemEvent(Guid datasetId, SourceType sourceType)
        {
            return ReadEvents(datasetId, sourceType).OrderBy(e => e.ItemTime.ToUniversalTime()).LastOrDefault();
        }

        private List<ItemEvent> ReadEvents(Guid datasetId, SourceType sourceType)
        {
            string[] lines;
            lock (StoreLock)
            {
                var file = DatasetFile(datasetId);
                lines = File.Exists(file) ? File.ReadAllLines(file, Encoding.UTF8) : new string[0];
            }
            var events = new List<ItemEvent>();
            foreach (var line in lines.Where(l => !string.IsNullOrWhiteSpace(l)))
            {
                var record = JsonConvert.DeserializeObject<JObject>(line, Settings);
                if (sourceType != SourceType.All && !string.Equals((string)record["SourceType"], sourceType.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                events.Add(record.ToObject<ItemEvent>(JsonSerializer.Create(Settings)));
            }
            return events;
        }

        private string DatasetFile(Guid datasetId)
        {
            return Path.Combine(_directory, datasetId.ToString("D").ToUpperInvariant() + ".jsonl");
        }
    }
}
