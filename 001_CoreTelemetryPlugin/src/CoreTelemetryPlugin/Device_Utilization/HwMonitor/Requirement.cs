/*
 * Describes one sensor to collect: hardware type, sensor type and sensor name, matched ignoring
 * case. It also says whether matches are summed into one aggregated metric or reported one by one.
 */
using LibreHardwareMonitor.Hardware;

namespace CoreTelemetryPlugin.Device_Utilization.HwMonitor
{
    public class Requirement
    {
        public Requirement(HardwareType hwType, SensorType sensorType, string sensorName, bool aggregate = false)
        {
            HardwareType = hwType;
            SensorType = sensorType;
            SensorName = sensorName;
            Aggregate = aggregate;
        }

        public HardwareType HardwareType { get; set; }

        public SensorType SensorType { get; set; }

        public string SensorName { get; set; }

        public bool Aggregate { get; set; }
    }
}
