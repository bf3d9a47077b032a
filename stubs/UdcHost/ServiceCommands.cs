// Stand-in for the UDC service: the status, configuration and applicability commands, answered
// from the state folder (udcStatus.json, deviceConfig.json, tags.json, host.json).
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UdcHost
{
    /// <summary>
    /// Answers the status, configuration and applicability commands from JSON files in the state
    /// folder, each method marked with the command name it answers; Get-UdcStatus also schedules
    /// status pushes to the asking plug-in, and Test-Applicability stops at the first filter entry
    /// whose tag is missing or differs.
    /// </summary>
    public static class ServiceCommands
    {
        [Command("Get-UdcStatus")]
        public static string GetUdcStatus(CommandContext context)
        {
            TelemetryCommands.PushStatusAfterReply(context);
            return context.ReadState("udcStatus.json");
        }

        [Command("Get-DeviceConfig")]
        public static string GetDeviceConfig(CommandContext context) =>
            new JObject { ["configPolicy"] = context.ReadState("deviceConfig.json") }.ToString(Formatting.None);

        [Command("VerifyCustomSettingsEnabledCommand")]
        public static string VerifyCustomSettingsEnabled(CommandContext context) =>
            new JObject { ["isCustomSettingEnabled"] = HostSettings(context)["isCustomSettingEnabled"]?.Value<bool>() ?? false }
                .ToString(Formatting.None);

        /// <summary>
        /// Applicable when every filter entry matches a device tag (tags.json plus the request's
        /// additionalTags), values compared ignoring case.
        /// </summary>
        [Command("Test-Applicability")]
        public static string TestApplicability(CommandContext context)
        {
            var request = JObject.Parse(context.Data);
            var tags = JObject.Parse(context.ReadState("tags.json")).Properties()
                .ToDictionary(p => p.Name, p => p.Value.ToString(), StringComparer.OrdinalIgnoreCase);
            foreach (var tag in (request["additionalTags"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
            {
                tags[tag.Name] = tag.Value.ToString();
            }

            string reason = "all filters match";
            var filters = request["filter"]?.ToObject<List<Dictionary<string, string>>>() ?? new List<Dictionary<string, string>>();
            foreach (var entry in filters.SelectMany(f => f))
            {
                if (!tags.TryGetValue(entry.Key, out var value) || !string.Equals(value, entry.Value, StringComparison.OrdinalIgnoreCase))
                {
                    reason = $"tag {entry.Key} is {(value ?? "missing")}, filter wants {entry.Value}";
                    break;
                }
            }
            var applicable = reason == "all filters match";
            return new JObject
            {
                ["id"] = request["id"],
                ["isApplicable"] = applicable ? "true" : "false",
                ["reason"] = reason
            }.ToString(Formatting.None);
        }

        /// <summary>What a plug-in sends to LCP goes to the server: printed here.</summary>
        [Command("Notify-LCP")]
        public static string NotifyLcp(CommandContext context)
        {
            context.Host.Print($"[server] Notify-LCP received: {context.Data}");
            return "{}";
        }

        public static JObject HostSettings(CommandContext context) => JObject.Parse(context.ReadState("host.json"));
    }
}
