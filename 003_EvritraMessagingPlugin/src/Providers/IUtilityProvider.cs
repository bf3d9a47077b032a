/*
 * Service locator returning shared instances by type, plus app-settings replacement.
 */
using PluginUtilities;

namespace Evritra.MessagingPlugin.Providers
{
    public interface IUtilityProvider
    {
        T Get<T>() where T : class;

        void UpdateAppSettings(AppSetting appSettings);
    }
}
