/*
 * Reports whether an internet connection is available by delegating to the shared connection
 * checker.
 */
using PluginUtilities.Helpers;
using PluginUtilities;

namespace Evritra.MessagingPlugin.Providers
{
    public class NetworkProvider : INetworkProvider
    {
        public bool IsConnectedToNetwork() => InternetConnectionChecker.IsConnectedToInternet();
    }
}
