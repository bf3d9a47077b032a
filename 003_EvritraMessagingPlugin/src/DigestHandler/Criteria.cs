/*
 * Describes when and where a message may be shown, and parses that description from a JSON token.
 * Deserialize starts from a Criteria built by the constructor, so every field first holds its
 * default. It then overwrites the scalar fields through the Utils parse helpers, appends string
 * entries for geos and languages, and hands the associations and the two filter lists to
 * Associations.Deserialize and DeserializeFilter. A null or JSON-null token skips all parsing and
 * yields the defaults. Copy gives a new Criteria that shares the list and filter objects but gets
 * its own Associations wrapper.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Evritra.MessagingPlugin.Utils;
using Evritra.PluginUtilities;
using PluginUtilities;
using System;
using System.Collections.Generic;

namespace Evritra.MessagingPlugin.DigestHandler
{
    public class Criteria
    {
        /// <summary>
        /// The constructor uses both defaults, and Deserialize uses them as the fallbacks for
        /// maxDisplayCount and minTimespanBetween, so changing one here changes both paths. As
        /// public static non-readonly fields, they can also be reassigned at run time.
        /// </summary>
        public static string DefaultMinTimeSpanBetween = "P1D";
        public static int DefaultMaxDisplayCount = 1;
        [JsonProperty("schemaVersion")]
        public string SchemaVersion { get; set; }
        [JsonProperty("trigger")]
        public string Trigger { get; set; }
        [JsonProperty("displayDateStart")]
        public DateTime? DisplayDateStart { get; set; }

        [JsonProperty("displayDateStop")]
        public DateTime? DisplayDateStop { get; set; }

        [JsonProperty("supportedGeos")]
        public List<string> SupportedGeos { get; set; }

        [JsonProperty("supportedLangs")]
        public List<string> SupportedLanguages { get; set; }

        [JsonProperty("priority")]
        public int Priority { get; set; }
        [JsonProperty("maxDisplayCount")]
        public int MaxDisplayCount { get; set; }
        [JsonProperty("minTimespanBetween")]
        public string MinTimespanBetween { get; set; }

        [JsonProperty("baseFilter")]
        public List<Dictionary<string, string>> BaseFilter { get; set; }

        [JsonProperty("customFilter")]
        public List<Dictionary<string, string>> CustomFilter { get; set; }

        [JsonProperty("associations")]
        public Associations Associations { get; set; }
        
        public Criteria()
        {
            SchemaVersion = null;
            Trigger = null;
            // These bounds match the fallbacks Deserialize passes to ParseDate, so parsed JSON
            // with no date fields ends with the same window as a Criteria built here.
            DisplayDateStart = new DateTime(2018, 1, 1);
            DisplayDateStop = new DateTime(2050, 1, 1);
            SupportedGeos = new List<string>();
            SupportedLanguages = new List<string>();
            Priority = 1;
            MaxDisplayCount = DefaultMaxDisplayCount;
            MinTimespanBetween = DefaultMinTimeSpanBetween;
            BaseFilter = new List<Dictionary<string, string>>();
            CustomFilter = new List<Dictionary<string, string>>();
            Associations = new Associations();
        }

        /// <summary>
        /// Scalars and the list and filter references are carried over as they are, so the copy and
        /// the source share geos, languages and filter dictionaries. Only Associations gets a new
        /// outer object, and that object still shares its four lists.
        /// </summary>
        public Criteria Copy()
        {
            return new Criteria()
            {
                SchemaVersion = SchemaVersion,
                Trigger = Trigger,
                DisplayDateStart = DisplayDateStart,
                DisplayDateStop = DisplayDateStop,
                SupportedGeos = SupportedGeos,
                SupportedLanguages = SupportedLanguages,
                Priority = Priority,
                MaxDisplayCount = MaxDisplayCount,
                MinTimespanBetween = MinTimespanBetween,
                BaseFilter = BaseFilter,
                CustomFilter = CustomFilter,
                Associations = Associations.Copy()
            };
        }

        /// <summary>
        /// Turns an array of JSON objects into a list of string-to-string dictionaries, one per
        /// element, in array order; a missing or null key returns an empty list.
        /// </summary>
        private static List<Dictionary<string, string>> DeserializeFilter(JToken obj, string key)
        {
            var filter = new List<Dictionary<string, string>>();

            if (obj[key] == null || obj[key].Type == JTokenType.Null)
            {
                PluginHostSingleton.LogInfo(key + " is not defined or set to null", "DeserializeFilter");
                return filter;
            }

            foreach (JToken f in (JArray)obj[key])
            {
                try
                {
                    Dictionary<string, string> fDict = new Dictionary<string, string>();

                    // An element that is not a JSON object fails this cast, jumps to the outer
                    // catch and is dropped. For example, [{"a":"1","b":{}}, 5] gives one
                    // dictionary {a: "1"} and two error lines, one for pair b and one for element
                    // 5.
                    foreach (JProperty entry in ((JObject)f).Properties())
                    {
                        try
                        {
                            // Indexer assignment rather than Add, so a repeated name overwrites
                            // instead of throwing.
                            fDict[entry.Name] = (string)entry.Value;
                        }
                        catch (System.Exception)
                        {
                            PluginHostSingleton.LogMessage(LogSeverity.Error, $"Invalid filter pair: {entry}");
                        }
                    }
                    filter.Add(fDict);
                }
                catch (System.Exception)
                {
                    PluginHostSingleton.LogMessage(LogSeverity.Error, $"Invalid filter: {f}");
                }
            }

            return filter;
        }

        internal static Criteria Deserialize(JToken criteria)
        {
            var parsedCriteria = new Criteria();
            if (criteria != null && criteria.Type != JTokenType.Null)
            {    
                // Schema version and trigger fall back to an empty string here, whereas the
                // constructor leaves them null, so a parsed Criteria and a default one differ in
                // these two fields.
                parsedCriteria.SchemaVersion = Utils.Utils.ParseValue(criteria, "schemaVersion", "");
                parsedCriteria.Trigger = Utils.Utils.ParseValue(criteria, "trigger", "");
                parsedCriteria.DisplayDateStart = Utils.Utils.ParseDate(criteria["displayDateStart"]?.ToString(), "MM/dd/yyyy", new DateTime(2018, 1, 1));
                parsedCriteria.DisplayDateStop = Utils.Utils.ParseDate(criteria["displayDateStop"] ?.ToString(), "MM/dd/yyyy", new DateTime(2050, 1, 1));
                parsedCriteria.Priority = Utils.Utils.ParseValue(criteria, "priority", 1);
                parsedCriteria.MaxDisplayCount = Utils.Utils.ParseValue(criteria, "maxDisplayCount", DefaultMaxDisplayCount);
                parsedCriteria.MinTimespanBetween = Utils.Utils.ParseValue(criteria, "minTimespanBetween", DefaultMinTimeSpanBetween);

                var geosArrayToken = criteria["supportedGeos"];
                if (geosArrayToken != null && geosArrayToken.Type != JTokenType.Null)
                {
                    // Elements are appended to the list the constructor created. A non-string
                    // element such as an object is logged and skipped, and a missing or null array
                    // leaves the list empty without a log line.
                    foreach (JToken s in (JArray)geosArrayToken)
                    {
                        try
                        {
                            parsedCriteria.SupportedGeos.Add((string)s);
                        }
                        catch (System.Exception)
                        {
                            PluginHostSingleton.LogMessage(LogSeverity.Error, $"Invalid geo location: {s}");
                        }
                    }
                }

                var langsArrayToken = criteria["supportedLangs"];
                if (langsArrayToken != null && langsArrayToken.Type != JTokenType.Null)
                {
                    foreach (JToken s in (JArray)langsArrayToken)
                    {
                        try
                        {
                            parsedCriteria.SupportedLanguages.Add((string)s);
                        }
                        catch (System.Exception)
                        {
                            PluginHostSingleton.LogMessage(LogSeverity.Error, $"Invalid language: {s}");
                        }
                    }
                }
                parsedCriteria.Associations = Associations.Deserialize(criteria, "associations");
                parsedCriteria.BaseFilter = DeserializeFilter(criteria, "baseFilter");
                parsedCriteria.CustomFilter = DeserializeFilter(criteria, "customFilter");
            }
            return parsedCriteria;
        }
    }
}
