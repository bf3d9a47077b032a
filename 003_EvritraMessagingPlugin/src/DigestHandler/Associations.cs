/*
 * Holds four lists of message ids that tie one message's display rules to other messages, and
 * fills them from a JSON token. Deserialize looks up the given key on the parent token, then reads
 * each of the four named arrays under it into the matching list. A missing or null array leaves
 * its list empty and logs an info line, while a missing or null parent key logs an error and
 * returns an empty instance. The parameterless constructor gives every list a non-null empty
 * value, which Deserialize relies on when it adds to them.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Evritra.PluginUtilities;
using PluginUtilities;
using System.Collections.Generic;

namespace Evritra.MessagingPlugin.DigestHandler
{
    public class Associations
    {
        /// <summary>
        /// The JSON names match the keys Deserialize reads by hand, so the attributes and the
        /// manual parse agree on field names.
        /// </summary>
        [JsonProperty("useHistoryOfMessage")]
        public List<string> UseHistoryOfMessage { get; set; }
        [JsonProperty("avoidIfShownMessage")]
        public List<string> AvoidIfShownMessage { get; set; }
        [JsonProperty("onlyShowAfterMessageFulfilled")]
        public List<string> OnlyShowAfterMessageFulfilled { get; set; }
        [JsonProperty("onlyShowAfterRevokedInVantage")]
        public List<string> OnlyShowAfterRevokedInVantage { get; set; }

        public Associations()
        {
            UseHistoryOfMessage = new List<string>();
            AvoidIfShownMessage = new List<string>();
            OnlyShowAfterMessageFulfilled = new List<string>();
            OnlyShowAfterRevokedInVantage = new List<string>();
        }

        /// <summary>
        /// Builds a new instance whose four properties point to the same list objects as this one,
        /// so an id added through either instance shows in both.
        /// </summary>
        public Associations Copy()
        {
            return new Associations()
            {
                UseHistoryOfMessage = UseHistoryOfMessage,
                AvoidIfShownMessage = AvoidIfShownMessage,
                OnlyShowAfterMessageFulfilled = OnlyShowAfterMessageFulfilled,
                OnlyShowAfterRevokedInVantage = OnlyShowAfterRevokedInVantage
            };
        }

        internal static Associations Deserialize(JToken obj, string key)
        {
            var associations = new Associations();
            // A missing key and an explicit JSON null both count as absent here; either way the
            // method takes the else branch below.
            if (obj[key] != null && obj[key].Type != JTokenType.Null)
            {
                var messageDependency = obj[key];
                var useHistoryOfMessageObj = messageDependency["useHistoryOfMessage"];
                if (useHistoryOfMessageObj != null && useHistoryOfMessageObj.Type != JTokenType.Null)
                {
                    foreach (JToken msg in (JArray)useHistoryOfMessageObj)
                    {
                        try
                        {
                            // The explicit string conversion accepts scalar tokens, so a number
                            // such as 42 is stored as "42". An object or array element throws, is
                            // logged as an invalid id and is skipped, and the loop goes on with
                            // the next element.
                            associations.UseHistoryOfMessage.Add((string)msg);
                        }
                        catch (System.Exception)
                        {
                            PluginHostSingleton.LogMessage(LogSeverity.Error, $"Invalid Message id: {msg}");
                        }
                    }
                }
                else
                    PluginHostSingleton.LogInfo("useHistoryOfMessage is not defined or set to null", "Deserialize");
                var avoidIfShownMessageObj = messageDependency["avoidIfShownMessage"];
                if (avoidIfShownMessageObj != null && avoidIfShownMessageObj.Type != JTokenType.Null)
                {
                    foreach (JToken msg in (JArray)avoidIfShownMessageObj)
                    {
                        try
                        {
                            associations.AvoidIfShownMessage.Add((string)msg);
                        }
                        catch (System.Exception)
                        {
                            PluginHostSingleton.LogMessage(LogSeverity.Error, $"Invalid Message id: {msg}");
                        }
                    }
                }
                else
                    PluginHostSingleton.LogInfo("avoidIfShownMessage is not defined or set to null", "Deserialize");
                var onlyShowAfterMessageFulfilledObj = messageDependency["onlyShowAfterMessageFulfilled"];
                if (onlyShowAfterMessageFulfilledObj != null && onlyShowAfterMessageFulfilledObj.Type != JTokenType.Null)
                {
                    foreach (JToken msg in (JArray)onlyShowAfterMessageFulfilledObj)
                    {
                        try
                        {
                            associations.OnlyShowAfterMessageFulfilled.Add((string)msg);
                        }
                        catch (System.Exception)
                        {
                            PluginHostSingleton.LogMessage(LogSeverity.Error, $"Invalid Message id: {msg}");
                        }
                    }
                }
                else
                    PluginHostSingleton.LogInfo("onlyShowAfterMessageFulfilled is not defined or set to null", "Deserialize");
                var onlyShowAfterRevokedInVantageObj = messageDependency["onlyShowAfterRevokedInVantage"];
                if (onlyShowAfterRevokedInVantageObj != null && onlyShowAfterRevokedInVantageObj.Type != JTokenType.Null)
                {
                    foreach (JToken msg in (JArray)onlyShowAfterRevokedInVantageObj)
                    {
                        try
                        {
                            associations.OnlyShowAfterRevokedInVantage.Add((string)msg);
                        }
                        catch (System.Exception)
                        {
                            PluginHostSingleton.LogMessage(LogSeverity.Error, $"Invalid Message id: {msg}");
                        }
                    }
                }
                else
                    PluginHostSingleton.LogInfo("onlyShowAfterRevokedInVantage is not defined or set to null", "Deserialize");
            }
            else
            {
                // This branch returns the fresh instance directly, with all four lists empty,
                // instead of passing through Copy.
                PluginHostSingleton.LogError($"{key} is not defined or set to null", "Deserialize");
                return associations;
            }
            // Copy adds only a new outer object here, since the lists it carries are the ones just
            // filled.
            return associations.Copy();
        }
    }
}
