using Evritra.Udc.ClientBroker.Dotnet;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Net.NetworkInformation;

namespace PluginUtilities
{
    public static class InternetConnectionChecker
    {
        /// <summary>
        /// The UDC service tracks the device's network state (it sends networkUDCStatusUpdate on
        /// changes), so its status decides when it answers; otherwise whether any network
        /// interface is up.
        /// </summary>
        public static bool IsConnectedToInternet()
        {
            try
            {
                var reply = PluginHostSingleton.Send("Get-UdcStatus", "");
                if (!string.IsNullOrEmpty(reply))
                {
                    var result = JsonConvert.DeserializeObject<Result>(reply);
                    var status = result.isSuccess ? JObject.Parse(result.cppCliMessage.response.data)["networkStatus"]?.ToString() : null;
                    if (!string.IsNullOrEmpty(status))
                    {
                        return string.Equals(status, "connected", StringComparison.OrdinalIgnoreCase);
                    }
                }
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogDebug("cannot read the network status from the host: " + ex.Message, nameof(IsConnectedToInternet));
            }
            return NetworkInterface.GetIsNetworkAvailable();
        }
    }
}
