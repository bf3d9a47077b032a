/*
 * Holds a parsed message digest: global pause settings, a revision hash and the message list.
 * Deserialize builds it field by field from JSON so that one bad message or variant is logged and
 * skipped instead of failing the whole digest, and it returns a deep copy. A failure at the top
 * level, such as invalid JSON or a missing messages array, yields an empty root.
 */
using Evritra.MessagingPlugin.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Evritra.PluginUtilities;
using PluginUtilities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evritra.MessagingPlugin.DigestHandler
{
    public class MessageDigestRoot
    {
        [JsonProperty("count")]
        public int Count { get; set; }

        [JsonProperty("hashOfRevisions")]
        public string HashOfRevisions { get; set; }

        [JsonProperty("globalConfig")]
        public GlobalConfig GlobalConfig { get; set; }

        [JsonProperty("messages")]
        public List<Message> Messages { get; set; } = new List<Message>();

        /// <summary>
        /// Count is not derived from Messages; Deserialize sets it after parsing.
        /// </summary>
        public MessageDigestRoot()
        {
            this.Count = 0;
            this.HashOfRevisions = "";
            this.GlobalConfig = new GlobalConfig();
            this.Messages = new List<Message>();
        }

        public MessageDigestRoot Copy()
        {
            return new MessageDigestRoot
            {
                Count = this.Count,
                HashOfRevisions = this.HashOfRevisions,
                GlobalConfig = this.GlobalConfig.Copy(),
                Messages = this.Messages.Select(m => m.Copy()).ToList()
            };
        }

        public static MessageDigestRoot Deserialize(string json)
        {
            try
            {
                var jObject = JObject.Parse(json);

                var digestRoot = new MessageDigestRoot();
                digestRoot.GlobalConfig = jObject.ParseValue<GlobalConfig>("globalConfig", new GlobalConfig());
                digestRoot.HashOfRevisions = jObject.ParseValue<string>("hashOfRevisions", "");

                // The cast gives null when "messages" is absent, and the foreach then throws,
                // which the outer catch turns into an empty root.
                var messageArray = (JArray)jObject["messages"];

                foreach (var message in messageArray)
                {
                    try
                    {
                        var newMessage = new Message();
                        // The id is required: a missing or malformed id throws here and the catch
                        // below skips only this message.
                        newMessage.Id = Guid.Parse(message["id"].ToString());
                        newMessage.Name = message.ParseValue<string>("name", "");
                        newMessage.DateCreated = message.ParseValue<DateTime>("dateCreated", DateTime.MinValue);
                        // A missing dateUpdated is given the parse time, while a missing
                        // dateCreated stays at DateTime.MinValue, which places such messages last
                        // among equal priorities in Message.CompareTo.
                        newMessage.DateUpdated = message.ParseValue<DateTime>("dateUpdated", DateTime.Now);

                        newMessage.Category = message.ParseValue<string>("category", "");
                        newMessage.IsSilent = message.ParseValue<bool>("isSilent", false);
                        var newCriteria = Criteria.Deserialize(message["criteria"]);
                        newMessage.Criteria = newCriteria.Copy();

                        // initiative can be an array of strings, do not parse as one
                        var initiativeToken = message["initiative"];
                        // A non-array initiative, such as a single string, is logged and ignored,
                        // leaving the list empty.
                        if (initiativeToken != null && initiativeToken.Type == JTokenType.Array)
                        {
                            PluginHostSingleton.LogMessage(LogSeverity.Debug, $"Initiative from digest: {initiativeToken}");
                            foreach (var item in (JArray)initiativeToken)
                            {
                                newMessage.Initiative.Add(item.ToString());
                            }
                        }
                        else
                        {
                            PluginHostSingleton.LogMessage(LogSeverity.Debug, "[Digest] Initiative is null or not an array");
                        }

                        var visualVariants = message["visualVariants"];
                        // The JArray cast throws when visualVariants is present but not an array,
                        // and that skips the whole message through the outer catch.
                        if (visualVariants != null && visualVariants.Type != JTokenType.Null)
                        {
                            foreach (var visualVariant in (JArray)visualVariants)
                            {
                                try
                                {
                                    // Failures inside one variant are isolated here so the message
                                    // keeps its other variants.
                                    newMessage.VisualVariants.Add(VisualVariant.Deserialize(visualVariant));
                                }
                                catch (Exception)
                                {
                                    PluginHostSingleton.LogMessage(LogSeverity.Error, string.Format("Failed to parse visual variant: {0}", visualVariant));
                                    continue;
                                }

                            }
                        }

                        digestRoot.Messages.Add(newMessage.Copy());
                    }
                    catch (Exception ex)
                    {
                        PluginHostSingleton.LogError($"Error parsing message id: {message["id"]?.ToString()} error: {ex.Message}", "Deserialize");
                    }
                }
                // Count reflects the messages that parsed, not the "count" value in the JSON,
                // which is never read.
                digestRoot.Count = digestRoot.Messages.Count;
                return digestRoot.Copy();
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogMessage(LogSeverity.Error, "Invalid Json " + ex.Message);
                // A fresh root has zero count, an empty hash, a default GlobalConfig and no
                // messages.
                return new MessageDigestRoot();
            }
        }
    }
}
