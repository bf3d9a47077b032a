using System.Collections.Generic;

namespace CoreTelemetryPlugin.Device_Utilization.HwMonitor
{
    /// <summary>
    /// One sample window's metrics; the interval and range are XML durations, start and end
    /// round-trip ("o") times.
    /// </summary>
    public class DeviceUtilizationEvent
    {
        public string SampleInterval { get; set; }
        public string WindowRange { get; set; }
        public string WindowStart { get; set; }
        public string WindowEnd { get; set; }
        public List<UtilizationMetric> Metrics { get; set; }
    }
}
