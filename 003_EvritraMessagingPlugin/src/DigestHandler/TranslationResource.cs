/*
 * Groups the translations of one placeholder key. Copy creates a new list holding a copy of each
 * Translation, so changing entries in the copy leaves the source's translations untouched.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace Evritra.MessagingPlugin.DigestHandler
{
    public class TranslationResource
    {
        [JsonProperty("key")]
        public string Key { get; set; }

        [JsonProperty("values")]
        public List<Translation> Values { get; set; }

        public TranslationResource()
        {
            Key = "";
            Values = new List<Translation>();
        }

        public TranslationResource Copy()
        {
            return new TranslationResource()
            {
                Key = Key,
                Values = Values.Select(v => v.Copy()).ToList()
            };
        }
    }
}
