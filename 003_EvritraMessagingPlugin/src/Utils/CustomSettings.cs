/*
 * Reads technician overrides from a fixed HKLM registry key, but only while the host's reply to
 * VerifyCustomSettingsEnabledCommand reports custom settings as enabled. CustomSettings is a
 * lazily created singleton: the first use of Instance reads every value into a case-insensitive
 * dictionary, which the typed getters then query. ReadAllCustomSettings builds a whole new
 * dictionary and swaps it in. CustomSettingsHelper parses the host reply and reads the registry.
 * Its plaintext-digest check asks the host and reads the registry again on each call, through its
 * own _pluginHost.
 */
using Evritra.PluginUtilities;
using Evritra.Udc.ClientBroker.Dotnet;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PluginUtilities;
using System;
using System.Collections.Generic;

namespace Evritra.MessagingPlugin.Utils
{
    /// <summary>
    /// Settings a technician puts under HKLM\SOFTWARE\Evritra\UDC\CustomSettings; they count only
    /// while the host says custom settings are enabled (VerifyCustomSettingsEnabledCommand).
    /// </summary>
    public class CustomSettings
    {
        internal const string RegistryPath = @"SOFTWARE\Evritra\UDC\CustomSettings";
        internal const string MessageProcessingInterval = "message_processing_interval";
        internal const string CategoryMessageSpacing = "category_message_spacing";
        internal const string UsePlaintextMessageDigest = "use_plaintext_message_digest";

        /// <summary>
        /// Lazy&lt;T&gt; defaults to thread-safe creation, so the settings are read once, on the
        /// first use of Instance.
        /// </summary>
        private static readonly Lazy<CustomSettings> _instance = new Lazy<CustomSettings>(() =>
        {
            var settings = new CustomSettings();
            settings.ReadAllCustomSettings();
            return settings;
        });

        private Dictionary<string, string> _values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static CustomSettings Instance => _instance.Value;

        /// <summary>
        /// Re-reads every value; with custom settings disabled none is kept.
        /// </summary>
        public void ReadAllCustomSettings()
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (CustomSettingsHelper.IsCustomSettingEnabled(PluginHostSingleton.Send("VerifyCustomSettingsEnabledCommand", "")))
            {
                values = CustomSettingsHelper.ReadValues();
                PluginHostSingleton.LogDebug($"custom settings enabled, {values.Count} value(s) read", nameof(ReadAllCustomSettings));
            }
            // The new dictionary replaces the old one in a single reference assignment, so readers
            // see either the old set or the new set; when custom settings are disabled, the new
            // set is empty.
            _values = values;
        }

        public bool TryGetMessageProcessingInterval(out int minutes)
        {
            minutes = 0;
            // "15" gives true and 15; "abc" or a missing value gives false and 0; "-5" gives
            // false, but minutes is left at -5.
            return _values.TryGetValue(MessageProcessingInterval, out var text) && int.TryParse(text, out minutes) && minutes > 0;
        }

        public bool TryGetCategoryMessageSpacing(out string spacing)
        {
            // Returns the raw text unparsed; the value can be null if the registry value's data
            // was null.
            return _values.TryGetValue(CategoryMessageSpacing, out spacing);
        }
    }

    internal static class CustomSettingsHelper
    {
        internal static PluginHostInvokerV1 _pluginHost;

        /// <summary>
        /// Reads the plaintext digests (message_digest.en.json, digestv2.json) instead of the
        /// signed ones only when custom settings are enabled and use_plaintext_message_digest is 1.
        /// </summary>
        internal static bool ShouldUsePlaintextMessageDigest()
        {
            try
            {
                // A null _pluginHost passes null to IsCustomSettingEnabled, which then returns
                // false; only the exact string "1" counts, and a DWORD value of 1 reads back as
                // "1".
                return IsCustomSettingEnabled(_pluginHost?.Send("VerifyCustomSettingsEnabledCommand", ""))
                    && ReadValues().TryGetValue(CustomSettings.UsePlaintextMessageDigest, out var value) && value == "1";
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogError("Exception: " + ex.Message, nameof(ShouldUsePlaintextMessageDigest));
                return false;
            }
        }

        internal static bool IsCustomSettingEnabled(string hostReply)
        {
            try
            {
                var result = JsonConvert.DeserializeObject<Result>(hostReply);
                // A reply that does not deserialize, or that lacks the isCustomSettingEnabled
                // field, throws here and is treated as disabled.
                return JObject.Parse(result.cppCliMessage.response.data)["isCustomSettingEnabled"].Value<bool>();
            }
            catch (Exception)
            {
                return false;
            }
        }

        internal static Dictionary<string, string> ReadValues()
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // The 64-bit registry view is forced, so a 32-bit process reads the same key instead
            // of its WOW6432Node redirect.
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var key = baseKey.OpenSubKey(CustomSettings.RegistryPath))
            {
                // A missing key gives no names and therefore an empty dictionary.
                foreach (var name in key?.GetValueNames() ?? new string[0])
                {
                    values[name] = key.GetValue(name)?.ToString();
                }
            }
            return values;
        }
    }
}
