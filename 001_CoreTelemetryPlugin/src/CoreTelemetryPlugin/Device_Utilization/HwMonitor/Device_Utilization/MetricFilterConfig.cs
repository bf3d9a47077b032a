using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CoreTelemetryPlugin.Device_Utilization.HwMonitor.Device_Utilization
{
    /// <summary>
    /// The reporting thresholds of one metric, from the device utilization dataset's settings:
    /// "dataset_settings": { "metricsFilter": { "CPU Total": { "minimumValue": 10,
    /// "sensitivityPercentage": 20 }, ... } }. A missing sensitivity is -1 (check off).
    /// </summary>
    public class MetricFilterConfig
    {
        private const string DeviceUtilizationDatasetId = "0F9D8876-4808-42C0-A508-150E828D0AA5";

        [JsonProperty("minimumValue")]
        public float MinimumValue { get; set; } = 0;

        [JsonProperty("sensitivityPercentage")]
        public float SensitivityPercentage { get; set; } = -1f;

        /// <summary>
        /// The filters by metric name; empty when the dataset or its filter is absent or unreadable.
        /// </summary>
        public static Dictionary<string, MetricFilterConfig> GetMetricsFilterDict(string configPolicy)
        {
            try
            {
                var dataset = (JObject.Parse(configPolicy)["udc_config"]?["telemetry_policy"]?["datasets"] as JArray)?
                    .OfType<JObject>()
                    .FirstOrDefault(d => string.Equals(d["dataset_id"]?.ToString(), DeviceUtilizationDatasetId, StringComparison.OrdinalIgnoreCase));
                var filter = dataset?["dataset_settings"]?["metricsFilter"] as JObject;
                if (filter != null)
                {
                    return filter.ToObject<Dictionary<string, MetricFilterConfig>>();
                }
            }
            catch (Exception)
            {
            }
            return new Dictionary<string, MetricFilterConfig>();
        }
    }
}
