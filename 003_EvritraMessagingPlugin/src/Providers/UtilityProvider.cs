/*
 * Acts as a service locator: the constructor builds or receives every shared helper, stores each
 * under a type key, and publishes itself through the static Instance used by the other providers.
 * Lookups match the exact key type. After construction, only the AppSetting entry can be replaced.
 */
using System;
using System.Collections.Generic;
using Evritra.MessagingPlugin.DeviceInfo;
using Evritra.MessagingPlugin.DigestHandler;
using Evritra.MessagingPlugin.Telemetry;
using Evritra.MessagingPlugin.Utils;
using PluginUtilities;
using Evritra.MessagingPlugin.GMA;

namespace Evritra.MessagingPlugin.Providers
{
    public class UtilityProvider : IUtilityProvider
    {
        /// <summary>
        /// Keys are the registration types, some interfaces and some concrete classes.
        /// </summary>
        private readonly Dictionary<Type, object> _services;

        internal static IUtilityProvider Instance { get; private set; }

        public UtilityProvider(TelemetryUtils telemetryUtils, DigestManager digestManager, AppSetting appSettings)
        {
            _services = new Dictionary<Type, object>();
            var registryManager = new MessagingRegistryManager();
            _services[typeof(TelemetryUtils)] = telemetryUtils;
            _services[typeof(MessagingRegistryManager)] = registryManager;
            _services[typeof(GMAHistoryManager)] = new GMAHistoryManager();
            _services[typeof(SettingsProvider)] = new SettingsProvider();
            _services[typeof(IDeviceInfoProvider)] = new DeviceInfoProvider();
            _services[typeof(DigestManager)] = digestManager;
            _services[typeof(IMessageHistoryProvider)] = new MessageHistoryProvider();
            _services[typeof(AppSetting)] = appSettings;
            _services[typeof(CustomTags)] = new CustomTags();
            _services[typeof(IDisplayPolicyProvider)] = new DisplayPolicyProvider();
            _services[typeof(INetworkProvider)] = new NetworkProvider();
            // Instance is assigned last, so it holds the most recently constructed provider and
            // stays null until one exists.
            Instance = this;
        }

        public void UpdateAppSettings(AppSetting appSettings)
        {
            // Later Get calls return the new settings; references already obtained keep the old
            // object.
            _services[typeof(AppSetting)] = appSettings;
        }

        /// <summary>
        /// Matching is on typeof(T) exactly, so Get&lt;MessageHistoryProvider&gt;() finds nothing
        /// because that service is registered as IMessageHistoryProvider. An unregistered type is
        /// logged and yields null.
        /// </summary>
        public T Get<T>() where T : class
        {
            if (_services.TryGetValue(typeof(T), out var service))
            {
                return service as T;
            }
            PluginHostSingleton.LogDebug($"Unable to get instance for type: {typeof(T)}", nameof(Get));
            return null;
        }
    }
}
