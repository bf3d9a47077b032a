/*
 * Holds the statistics one sensor produced over one sample window: the hardware and sensor it came
 * from, a Quantity count, the average, minimum, maximum and median of its values, and when the
 * window started and ended.
 */
using LibreHardwareMonitor.Hardware;
using System;

namespace CoreTelemetryPlugin.Device_Utilization.HwMonitor
{
    /// <summary>
    /// The statistics of one sensor over one sample window.
    /// </summary>
    public class HwMonitorMetric
    {
        public HardwareType HardwareType { get; set; }
        public string HardwareName { get; set; }
        public string SensorName { get; set; }
        public SensorType SensorType { get; set; }
        public string SensorPath { get; set; }
        public int Quantity { get; set; }
        public float Avg { get; set; }
        public float Min { get; set; }
        public float Max { get; set; }
        public float Med { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
    }
}
