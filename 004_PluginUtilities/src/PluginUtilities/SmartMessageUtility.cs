using Evritra.PluginUtilities;
using Evritra.Udc.ClientBroker.Dotnet;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Reflection;

namespace PluginUtilities
{
    /// <summary>
    /// Host calls the messaging plug-in makes around its digest: the device's registration with
    /// the UDC service, and clearing the downloaded digest with its etag.
    /// </summary>
    public class SmartMessageUtility
    {
        private readonly PluginHostInvokerV1 _pluginHost;

        public SmartMessageUtility(PluginHostInvokerV1 pluginHost)
        {
            _pluginHost = pluginHost;
        }

        /// <summary>
        /// True when the host's UDC status says the device is registered; any failure gives false.
        /// </summary>
        public bool IsDeviceRegistered()
        {
            try
            {
                var result = JsonConvert.DeserializeObject<Result>(_pluginHost.Send("Get-UdcStatus", ""));
                var status = JObject.Parse(result.cppCliMessage.response.data)["registrationStatus"]?.ToString();
                _pluginHost.LogMessage(LogSeverity.Debug, MethodBase.GetCurrentMethod().Name + "::registrationStatus: " + status);
                return string.Equals(status, "registered", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                _pluginHost?.LogMessage(LogSeverity.Error, MethodBase.GetCurrentMethod().Name + "::exception thrown: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Has the host delete the digest it downloaded for the URL and the etag kept with it (an
        /// empty URL: whatever digest it holds). True when the host reports success.
        /// </summary>
        public bool DeleteDigestAndEtagCommand(string digestUrl)
        {
            try
            {
                var request = new JObject { ["digestUrl"] = digestUrl ?? "" };
                var result = JsonConvert.DeserializeObject<Result>(_pluginHost.Send("DeleteDigestAndEtagCommand", request.ToString(Formatting.None)));
                _pluginHost.LogMessage(LogSeverity.Debug, MethodBase.GetCurrentMethod().Name + "::digest and etag deleted: " + result.isSuccess);
                return result.isSuccess;
            }
            catch (Exception ex)
            {
                _pluginHost?.LogMessage(LogSeverity.Error, MethodBase.GetCurrentMethod().Name + "::exception thrown: " + ex.Message);
                return false;
            }
        }
    }
}
