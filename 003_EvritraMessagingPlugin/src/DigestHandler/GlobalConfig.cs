/*
 * Carries the digest's two pause switches, both false by default; Copy gives an independent
 * instance so callers can change one without touching the other.
 */
using Newtonsoft.Json;

namespace Evritra.MessagingPlugin.DigestHandler
{
	public class GlobalConfig
	{
		[JsonProperty("pauseAll")]
		public bool? PauseAll { get; set; }

		[JsonProperty("pauseAllAutomatic")]
		public bool? PauseAllAutomatic { get; set; }

		public GlobalConfig()
		{
			PauseAll= false;
			PauseAllAutomatic= false;
		}

		public GlobalConfig Copy()
		{
			return new GlobalConfig()
			{
				PauseAll= this.PauseAll,
				PauseAllAutomatic = this.PauseAllAutomatic
			};
		}
	}
}
