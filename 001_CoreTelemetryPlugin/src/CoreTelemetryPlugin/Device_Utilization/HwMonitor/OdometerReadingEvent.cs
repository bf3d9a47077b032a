using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace CoreTelemetryPlugin.Device_Utilization.HwMonitor
{
    /// <summary>
    /// Holds the list of odometer items that are sent as one event.
    /// </summary>
    public class OdometerReadingEvent
    {
        public OdometerReadingEvent()
        {
        }

        public List<OdometerReadingItem> OdometerTelemetryItems
        {
            get;set;
        }
    }

    /// <summary>
    /// One odometer snapshot per system. Most counters are held as strings, while battery cycles
    /// and storage read/write counts are JSON arrays, which allows one entry per battery or drive.
    /// </summary>
    public class OdometerReadingItem
    {
        /// <summary>
        /// The two array properties start out empty rather than null, so they serialize as [] when
        /// nothing is added.
        /// </summary>
        public OdometerReadingItem()
        {
            this.BatteryCycles = new JArray();
            this.SsdReadWriteCount = new JArray();
        }

        /// <summary>
        /// The unique value of the hashed system id
        /// </summary>
        [JsonProperty("SystemIdHash")]
        public string SystemIdHash { get; set; }

        /// <summary>
        /// The time when the data is collected
        /// </summary>
        [JsonProperty("CollectedTime")]
        public DateTime CollectedTime { get; set; }

        /// <summary>
        /// The count of charge and discharge cycles since the device was built
        /// </summary>
        [JsonProperty("BatteryCycles")]
        public JArray BatteryCycles { get; set; }

        /// <summary>
        /// The time when the CPU is powered up
        /// </summary>
        [JsonProperty("CpuUptime")]
        public string CpuUptime { get; set; }

        /// <summary>
        /// The count of board's shock events read by Hall Sensor
        /// </summary>
        [JsonProperty("ShockEvents")]
        public string ShockEvents { get; set; }

        /// <summary>
        /// The count of SSD(s) Read/Write
        /// </summary>        
        [JsonProperty("SsdReadWriteCount")]
        public JArray SsdReadWriteCount { get; set; }

        /// <summary>
        /// The count of the system regired a critical thermal event
        /// </summary>
        [JsonProperty("ThermalEvents")]
        public string ThermalEvents { get; set; }
    }
}
