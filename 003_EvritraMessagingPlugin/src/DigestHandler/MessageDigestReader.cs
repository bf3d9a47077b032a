/*
 * Keeps the parsed message digest in memory and serves messages, the global config and localized
 * visual variants from it. UpdateDigestObj swaps in a newly parsed MessageDigestRoot under a lock,
 * and the readers take the same lock, so readers see one root or the other. Localization runs as a
 * static pipeline. GetUserLanguageToast builds a key-to-language-to-text table from a visual
 * variant and picks one culture the table can serve. It then fills each ${key} placeholder in the
 * toast XML or popup strings through MatchLanguagesWithResourceTable and
 * GetMatchedCultureValueFromLanguageTable, writing the results into the caller's Message.
 */
using Evritra.PluginUtilities;
using PluginUtilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Evritra.MessagingPlugin.DigestHandler
{
    public class MessageDigestReader
    {
        private PluginHostInvokerV1 _host;
        private MessageDigestRoot _rootObject;
        private string _digestJson = "";
        /// <summary>
        /// Guards every read and replacement of _rootObject.
        /// </summary>
        private object _lockObj = new object();
        public MessageDigestReader(PluginHostInvokerV1 host, string digestJson)
        {
            _host = host;
            _digestJson = digestJson;
            UpdateDigestObj(digestJson);
        }

        /// <summary>
        /// If deserialization throws, the error is logged and _rootObject keeps whatever it held
        /// before, so a bad update leaves the previous digest in service.
        /// </summary>
        public void UpdateDigestObj(string digestJson)
        {
            try
            {
                lock (_lockObj)
                {
                    _rootObject = MessageDigestRoot.Deserialize(digestJson);
                }
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogMessage(LogSeverity.Error, $"Exception thrown in json parse " + ex.Message);
            }
        }
        /// <summary>
        /// Returns the message_id field of a JSON payload, or null when the field is absent or
        /// the JSON is malformed.
        /// </summary>
        public static string GetMessageId(string messagePayload)
        {
            JObject messageJson;
            try
            {
                messageJson = JObject.Parse(messagePayload);
            }
            catch (JsonReaderException)
            {
                return null;
            }
            return (string)messageJson["message_id"];
        }

        /// <summary>
        /// Returns the current root's list object itself, not a copy, so the caller still holds it
        /// after the lock is released.
        /// </summary>
        public List<Message> GetMessages()
        {
            lock (_lockObj)
            {
                return _rootObject.Messages;
            }
        }

        /// <summary>
        /// Compares ids case-insensitively by lowering both sides, and returns the Copy of the
        /// first match. A null Id throws inside the try and is logged as an error; the method then
        /// returns null, as it does when no id matches.
        /// </summary>
        public Message GetMessageForId(string Id)
        {
            try
            {
                lock (_lockObj)
                {
                    foreach (var item in _rootObject.Messages)
                    {
                        if (item.Id.ToString().ToLower() == Id.ToLower())
                        {
                            return item.Copy();
                        }
                    }
                }
                PluginHostSingleton.LogMessage(LogSeverity.Debug, $"Id not found in digest :" + Id);
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogMessage(LogSeverity.Error, $"Exception thrown in json deserialize for " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Walks every text node and then every attribute in the document, replacing each value
        /// that contains ${ with the translation for matchedCulture. The whole node value is the
        /// key, so "${greeting}" resolves to key greeting, while "Hi ${name}" trims to "Hi ${name"
        /// and fails. The first failure returns false at once, and nodes already replaced stay
        /// replaced in xmlDocument.
        /// </summary>
        internal static bool ReplacePlaceholdersInToastXml(ref XmlDocument xmlDocument, ref Dictionary<string, Dictionary<string, string>> resourceTable, string matchedCulture)
        {
            if (xmlDocument == null || resourceTable == null)
            {
                PluginHostSingleton.LogMessage(LogSeverity.Debug, $"xmldoc or resourcetable null");
                return false;
            }

            var textNodes = xmlDocument.SelectNodes("//text()");
            foreach (XmlNode node in textNodes)
            {
                if (!string.IsNullOrEmpty(node.Value) && node.Value.Contains("${"))
                {
                    string matchedValue;
                    var isMatchPresent = MatchLanguagesWithResourceTable(ref resourceTable, node.Value, matchedCulture, out matchedValue);
                    if (isMatchPresent)
                    {
                        node.Value = matchedValue;
                    }
                    else
                    {
                        return false;
                    }
                }
            }

            var attributeNodes = xmlDocument.SelectNodes("//@*");
            foreach (XmlNode node in attributeNodes)
            {
                if (!string.IsNullOrEmpty(node.Value) && node.Value.Contains("${"))
                {
                    string matchedValue;
                    var isMatchPresent = MatchLanguagesWithResourceTable(ref resourceTable, node.Value, matchedCulture, out matchedValue);
                    if (isMatchPresent)
                    {
                        node.Value = matchedValue;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Localizes one visual variant of messageDigest for currentCulture and returns false when
        /// a needed placeholder cannot be filled. It reads from the visualVariant argument, but
        /// writes to messageDigest.VisualVariants at the index found by that variant's id. The type
        /// test is a case-insensitive substring check with toast tested first, so a type such as
        /// "toastPopup" takes the toast branch.
        /// </summary>
        public static bool GetUserLanguageToast(string currentCulture, ref Message messageDigest, VisualVariant visualVariant)
        {
            var resourceTable = PopulateResourceTableInDictionary(visualVariant);
            var matchedCulture = GetMatchedCultureInResourceTable(ref resourceTable, currentCulture);
            PluginHostSingleton.LogMessage(LogSeverity.Debug, $"Matched culture is : " + matchedCulture);
            // The culture is computed even when no placeholder exists. An empty result matters
            // only once a ${ is found, so variants without placeholders still return true.
            var isCultureNotMatched = string.IsNullOrEmpty(matchedCulture);
            var index = messageDigest.GetVisualVariantIndex(visualVariant.Id.ToString());
            if (visualVariant.Type.ToLower().Contains("toast"))
            {
                // The XML is parsed before the culture check, so malformed XML is reported as such
                // even when no culture matched.
                if (visualVariant.WindowsToastXml.Contains("${"))
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    try
                    {
                        xmlDoc.LoadXml(visualVariant.WindowsToastXml);
                    }
                    catch (XmlException)
                    {
                        PluginHostSingleton.LogMessage(LogSeverity.Debug, $"invalid xml format");
                        return false;
                    }
                    
                    if (isCultureNotMatched)
                    {
                        PluginHostSingleton.LogMessage(LogSeverity.Debug, $"no culture is matched");
                        return false;
                    }
                    var isReplaced = ReplacePlaceholdersInToastXml(ref xmlDoc, ref resourceTable, matchedCulture);
                    if (isReplaced)
                    {
                        PluginHostSingleton.LogMessage(LogSeverity.Debug, "replaced xml is : " + xmlDoc.OuterXml);
                        // Only the serialized string is written back, and only on full success, so
                        // a partial replacement inside xmlDoc never reaches the message.
                        messageDigest.VisualVariants[index].WindowsToastXml = xmlDoc.OuterXml;
                    }
                    else
                    {
                        PluginHostSingleton.LogMessage(LogSeverity.Debug, $"replacing xml values failed");
                        return false;
                    }
                }
                else
                {
                    return true;
                }
            }
            else if (visualVariant.Type.ToLower().Contains("popup"))
            {
                if (visualVariant.Title.Contains("${"))
                {
                    if (isCultureNotMatched)
                    {
                        PluginHostSingleton.LogMessage(LogSeverity.Debug, $"no culture is matched");
                        return false;
                    }
                    string title;
                    var isMatchPresent = MatchLanguagesWithResourceTable(ref resourceTable, visualVariant.Title, matchedCulture, out title);
                    if (isMatchPresent)
                    {
                        PluginHostSingleton.LogMessage(LogSeverity.Debug, $"replaced title with : " + title);
                        messageDigest.VisualVariants[index].Title = title;
                    }
                }
                if (visualVariant.Text.Contains("${"))
                {
                    if (isCultureNotMatched)
                    {
                        PluginHostSingleton.LogMessage(LogSeverity.Debug, $"no culture is matched");
                        return false;
                    }
                    string text;
                    var isMatchPresent = MatchLanguagesWithResourceTable(ref resourceTable, visualVariant.Text, matchedCulture, out text);
                    if (isMatchPresent)
                    {
                        PluginHostSingleton.LogMessage(LogSeverity.Debug, $"replaced text with : " + text);
                        messageDigest.VisualVariants[index].Text = text;
                    }
                    else
                    {
                        return false;
                    }
                }
                // Popup fields are handled in the order title, text, first button, second button.
                // Each write lands in messageDigest immediately, so a failure on a later field
                // returns false with earlier fields already replaced.
                if (visualVariant.Button1Text.Contains("${"))
                {
                    if (isCultureNotMatched)
                    {
                        PluginHostSingleton.LogMessage(LogSeverity.Debug, $"no culture is matched");
                        return false;
                    }
                    string text;
                    var isMatchPresent = MatchLanguagesWithResourceTable(ref resourceTable, visualVariant.Button1Text, matchedCulture, out text);
                    if (isMatchPresent)
                    {
                        PluginHostSingleton.LogMessage(LogSeverity.Debug, $"replaced Button1Text with : " + text);
                        messageDigest.VisualVariants[index].Button1Text = text;
                    }
                    else
                    {
                        return false;
                    }
                }
                if (visualVariant.Button2Text.Contains("${"))
                {
                    if (isCultureNotMatched)
                    {
                        PluginHostSingleton.LogMessage(LogSeverity.Debug, $"no culture is matched");
                        return false;
                    }
                    string text;
                    var isMatchPresent = MatchLanguagesWithResourceTable(ref resourceTable, visualVariant.Button2Text, matchedCulture, out text);
                    if (isMatchPresent)
                    {
                        PluginHostSingleton.LogMessage(LogSeverity.Debug, $"replaced Button2Text with : " + text);
                        messageDigest.VisualVariants[index].Button2Text = text;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            else
            {
                PluginHostSingleton.LogMessage(LogSeverity.Debug, $"visual variant type is invalid");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Picks one language tag that every key in the table can serve. It tries in turn the full
        /// culture, its part before the first '-', variants sharing that base, and finally en, and
        /// returns an empty string if all four fail. For currentCulture fr-CA, with keys title
        /// {fr-FR, en} and body {fr-FR, fr-BE, en}, fr-CA and fr both miss. The variant list built
        /// from title is [fr-FR], body also has it, so the result is fr-FR.
        /// </summary>
        private static string GetMatchedCultureInResourceTable(ref Dictionary<string, Dictionary<string, string>> resourceTable, string currentCulture)
        {
            var currentLanguage = currentCulture.Split('-')[0];
            var matchedLanguage = "";
            try
            {
                // Each tier sets the candidate while keys match, then resets it to empty and
                // breaks at the first key that lacks it. A tier therefore succeeds only if all
                // keys have the tag; an empty table leaves it empty.
                foreach (var resourceItem in resourceTable)
                {
                    if (resourceItem.Value.ContainsKey(currentCulture))
                    {
                        matchedLanguage = currentCulture;
                    }
                    else
                    {
                        matchedLanguage = "";
                        break;
                    }
                }

                if (string.IsNullOrEmpty(matchedLanguage))
                {
                    foreach (var resourceItem in resourceTable)
                    {
                        if (resourceItem.Value.ContainsKey(currentLanguage))
                        {
                            matchedLanguage = currentLanguage;
                        }
                        else
                        {
                            matchedLanguage = "";
                            break;
                        }
                    }
                }

                if (string.IsNullOrEmpty(matchedLanguage))
                {
                    var languageList = new List<string>();
                    // Candidates come only from the first key the dictionary enumerates. An empty
                    // table makes First throw, which the catch logs, and the method returns an
                    // empty string.
                    var firstResourceItem = resourceTable.First();
                    foreach (var languageItem in firstResourceItem.Value)
                    {
                        var itemLanguage = languageItem.Key;
                        if (itemLanguage != currentCulture && itemLanguage != currentLanguage && itemLanguage.StartsWith(currentLanguage))
                        {
                            languageList.Add(itemLanguage);
                        }
                    }

                    foreach (var resourceItem in resourceTable)
                    {
                        var stringDictionaryLanguage = resourceItem.Value;
                        // Iterating over a ToList snapshot lets the loop remove candidates from
                        // languageList without invalidating the enumerator.
                        foreach (var language in languageList.ToList())
                        {
                            if (!stringDictionaryLanguage.ContainsKey(language))
                            {
                                languageList.Remove(language);
                            }
                        }
                    }

                    if (languageList.Count != 0)
                    {
                        // When several variants survive, the one listed first in the first key's
                        // table wins.
                        matchedLanguage = languageList[0];
                    }
                    else
                    {
                        matchedLanguage = "";
                    }
                }
                if (string.IsNullOrEmpty(matchedLanguage))
                {
                    foreach (var resourceItem in resourceTable)
                    {
                        if (resourceItem.Value.ContainsKey("en"))
                        {
                            matchedLanguage = "en";
                        }
                        else
                        {
                            matchedLanguage = "";
                            break;
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                PluginHostSingleton.LogMessage(LogSeverity.Error, $"Exception thrown in GetMatchedCultureInResourceTable: " + ex.Message);
            }

            return matchedLanguage;
        }


        /// <summary>
        /// Flattens the variant's resources into key to language to text; for example, key title
        /// with values [{lang en, value Hi}] becomes {title: {en: Hi}}. Dictionary.Add throws on a
        /// repeated key or on a repeated language within one key, and nothing here catches it.
        /// </summary>
        public static Dictionary<string, Dictionary<string, string>> PopulateResourceTableInDictionary(VisualVariant visualVariant)
        {
            var resourceTable = new Dictionary<string, Dictionary<string, string>>();
            foreach (var translationResource in visualVariant.Resources)
            {
                var key = translationResource.Key;
                var translationList = translationResource.Values;
                var languageTable = new Dictionary<string, string>();
                foreach (var translation in translationList)
                {
                    languageTable.Add(translation.Language, translation.TranslatedValue);
                }
                resourceTable.Add(key, languageTable);
            }

            return resourceTable;
        }

        private static bool MatchLanguagesWithResourceTable(ref Dictionary<string, Dictionary<string, string>> resourceTable,
            string key, string matchedCulture, out string matchedValue)
        {
            string trimmedKey;
            if (key.Contains("${"))
            {
                // TrimStart and TrimEnd remove every leading '$' and '{' and every trailing '}',
                // not just one each, so "${title}" becomes title.
                trimmedKey = key.TrimStart('$').TrimStart('{').TrimEnd('}');
            }
            else
            {
                trimmedKey = key;
            }
            // return if no matches found
            matchedValue = "";
            // matchedValue is set to empty before this check so the out parameter is assigned on
            // every return path.
            if (!resourceTable.ContainsKey(trimmedKey))
            {
                PluginHostSingleton.LogMessage(LogSeverity.Error, $"Key {trimmedKey} was not found in the resource table");
                return false;
            }

            var languageTable = resourceTable[trimmedKey];
            return GetMatchedCultureValueFromLanguageTable(matchedCulture, ref languageTable, out matchedValue);
        }
        /// <summary>
        /// Exact, case-sensitive key lookup. The fallback rules live in
        /// GetMatchedCultureInResourceTable, so this only confirms that the key has the tag already
        /// chosen.
        /// </summary>
        private static bool GetMatchedCultureValueFromLanguageTable(string matchedCulture, ref Dictionary<string, string> languageTable, out string matchedValue)
        {
            if (languageTable.ContainsKey(matchedCulture))
            {
                PluginHostSingleton.LogMessage(LogSeverity.Debug, $"Matched culture {matchedCulture} in the resource table");
                matchedValue = languageTable[matchedCulture];
                return true;
            }
            matchedValue = "";
            return false;
        }
        /// <summary>
        /// Returns null when no digest has been parsed yet.
        /// </summary>
        public GlobalConfig GetGlobalConfig()
        {
            lock (_lockObj)
            {
                return _rootObject?.GlobalConfig;
            }
        }
    }
}
