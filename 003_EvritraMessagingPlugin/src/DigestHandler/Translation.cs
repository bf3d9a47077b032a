/*
 * Pairs a language tag with its translated text, both starting empty rather than null, and Copy
 * returns a new Translation holding the same two strings.
 */
using Newtonsoft.Json;

namespace Evritra.MessagingPlugin.DigestHandler
{
    public class Translation
    {
        [JsonProperty("lang")]
        public string Language { get; set; }

        [JsonProperty("value")]
        public string TranslatedValue { get; set; }

        public Translation()
        {
            Language = "";
            TranslatedValue = "";
        }

        public Translation Copy()
        {
            return new Translation()
            {
                Language = Language,
                TranslatedValue = TranslatedValue
            };
        }
    }
}
