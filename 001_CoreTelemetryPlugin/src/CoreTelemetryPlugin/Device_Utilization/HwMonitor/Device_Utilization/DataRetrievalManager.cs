/*
 * Rebuilds the shared metric baselines from the device utilization events already stored in
 * telemetry. FetchDbAndCache takes a copy of the current baselines, walks the stored events from
 * oldest to newest and overwrites each metric's value with the Avg it finds, so the newest event
 * that reported a metric decides its baseline. The copy is then handed back to
 * MetricsBaselineCache in one step.
 */
using CoreTelemetryPlugin.Telemetry;
using Evritra.PluginUtilities;
using Evritra.Udc.TelemetrySdk;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Reflection;

namespace CoreTelemetryPlugin.Device_Utilization.HwMonitor.Device_Utilization
{
    /// <summary>
    /// Seeds MetricsBaselineCache from the utilization events already in the telemetry store: each
    /// metric's baseline is its average in the latest event that reported it.
    /// </summary>
    public class DataRetrievalManager
    {
        private static readonly Guid DeviceUtilizationDatasetId = Guid.Parse("0F9D8876-4808-42C0-A508-150E828D0AA5");
        private readonly PluginHostInvokerV1 _pluginHost;
        private readonly EventDataLoggingProvider _loggingProvider = new EventDataLoggingProvider();

        public DataRetrievalManager(PluginHostInvokerV1 pluginHost)
        {
            _pluginHost = pluginHost;
        }

        public void FetchDbAndCache()
        {
            try
            {
                // Working on a copy leaves the cache unchanged if reading the events throws
                // partway.
                var baselines = MetricsBaselineCache.GetUpdatedMetricValues();
                // No stored events gives an empty list, so the existing baselines are written back
                // unchanged.
                var events = _loggingProvider.GetItemEvents(DeviceUtilizationDatasetId) ?? new System.Collections.Generic.List<Evritra.Udc.TelemetrySdk.datasets.ItemEvent>();
                // Oldest first, so later averages overwrite earlier ones: CPU Total Avg 30 at
                // 10:00 and 45 at 11:00 leave a baseline of 45.
                foreach (var itemEvent in events.OrderBy(e => e.ItemTime))
                {
                    if (itemEvent.ItemData == null || !itemEvent.ItemData.TryGetValue("Metrics", out object metrics) || metrics == null)
                    {
                        continue;
                    }
                    foreach (JObject metric in JArray.FromObject(metrics).OfType<JObject>())
                    {
                        string name = metric["Name"]?.ToString();
                        float? avg = metric["Avg"]?.ToObject<float?>();
                        // Metrics without a name or with a missing or NaN average keep their
                        // previous baseline.
                        if (!string.IsNullOrEmpty(name) && avg.HasValue && !float.IsNaN(avg.Value))
                        {
                            baselines[name] = avg.Value;
                        }
                    }
                }
                MetricsBaselineCache.SetUpdatedMetricValues(baselines);
                _pluginHost?.LogMessage(LogSeverity.Debug, $"{MethodBase.GetCurrentMethod().Name}:: {baselines.Count} baselines from {events.Count} stored events");
            }
            catch (Exception ex)
            {
                _pluginHost?.LogMessage(LogSeverity.Error, $"{MethodBase.GetCurrentMethod().Name}::exception thrown : {ex.Message}");
            }
        }
    }
}
