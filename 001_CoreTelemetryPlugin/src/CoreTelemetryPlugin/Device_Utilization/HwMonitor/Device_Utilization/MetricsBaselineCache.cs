using System.Collections.Generic;

namespace CoreTelemetryPlugin.Device_Utilization.HwMonitor.Device_Utilization
{
    /// <summary>
    /// The last reported average of each metric, by metric name, shared by the process.
    /// </summary>
    public static class MetricsBaselineCache
    {
        private static readonly object _lock = new object();
        private static Dictionary<string, float> _baselines = new Dictionary<string, float>();

        /// <summary>
        /// The last reported average, or -1 when the metric has none yet.
        /// </summary>
        public static float GetBaseline(string metricName)
        {
            lock (_lock)
            {
                return _baselines.TryGetValue(metricName, out float value) ? value : -1f;
            }
        }

        /// <summary>
        /// A copy of the baselines, to be changed and handed back with SetUpdatedMetricValues.
        /// </summary>
        public static Dictionary<string, float> GetUpdatedMetricValues()
        {
            lock (_lock)
            {
                return new Dictionary<string, float>(_baselines);
            }
        }

        public static void SetUpdatedMetricValues(Dictionary<string, float> baselines)
        {
            lock (_lock)
            {
                _baselines = new Dictionary<string, float>(baselines);
            }
        }
    }
}
