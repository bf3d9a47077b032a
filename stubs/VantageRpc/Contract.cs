// Stand-in for Vantage's contract library (Evritra.VantageService.Utilities): a request names the
// contract, the command and its payload; Serialization<T> gives the JSON text of a contract object.
using Newtonsoft.Json;

namespace Evritra.VantageService.Utilities.SerializeUtil
{
    public abstract class Serialization<T> where T : Serialization<T>
    {
        public string ToJson() => JsonConvert.SerializeObject(this);
    }
}

namespace Evritra.VantageService.Utilities.Contract
{
    using Evritra.VantageService.Utilities.SerializeUtil;

    public class Request : Serialization<Request>
    {
        [JsonProperty("contract")]
        public string Contract { get; set; }

        [JsonProperty("command")]
        public string Command { get; set; }

        /// <summary>The command's data, itself JSON text.</summary>
        [JsonProperty("payload")]
        public string Payload { get; set; }
    }
}
