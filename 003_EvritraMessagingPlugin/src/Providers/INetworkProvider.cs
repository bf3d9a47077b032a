/*
 * Reports whether the machine currently has a network connection.
 */
namespace Evritra.MessagingPlugin.Providers
{
    public interface INetworkProvider
    {
        bool IsConnectedToNetwork();
    }
}
