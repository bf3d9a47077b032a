namespace CoreTelemetryPlugin.Device_Utilization.HwMonitor
{
    /// <summary>
    /// The reported form of a metric: its sensor name and statistics. Every public property is
    /// sent by UtillizationMetricsTelemetryLogger, so only the reported values are properties.
    /// </summary>
    public class UtilizationMetric
    {
        public UtilizationMetric(HwMonitorMetric metric)
        {
            Name = metric.SensorName;
            Avg = metric.Avg;
            Min = metric.Min;
            Max = metric.Max;
            Med = metric.Med;
        }

        public string Name { get; set; }
        public float Avg { get; set; }
        public float Min { get; set; }
        public float Max { get; set; }
        public float Med { get; set; }

        /// <summary>
        /// A metric is worth reporting when at least one of its statistics is a number.
        /// </summary>
        public bool IsValid()
        {
            return !(float.IsNaN(Avg) && float.IsNaN(Min) && float.IsNaN(Max) && float.IsNaN(Med));
        }
    }
}
