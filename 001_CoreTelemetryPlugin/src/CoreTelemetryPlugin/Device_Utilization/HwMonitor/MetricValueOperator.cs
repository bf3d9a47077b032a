/*
 * Turns LibreHardwareMonitor sensor readings into DeviceUtilizationEvent metrics. GetSensors and
 * FilterSensors pick the sensors named by the Requirement list. GetSpecificComputerMetrics
 * summarizes each sensor's buffered values into an HwMonitorMetric with average, minimum, maximum
 * and median, then clears the sensor's buffer and min/max so the next call covers only newer
 * readings. ConvertFromHwMonitorMetrics packs those metrics into one event, either one entry per
 * matching sensor or a single summed entry per requirement. The static _pluginHost is used only
 * for logging and may be null.
 */
using LibreHardwareMonitor.Hardware;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Newtonsoft.Json.Linq;
using Evritra.Udc.TelemetrySdk.datasets;

using Microsoft.Win32;

namespace CoreTelemetryPlugin.Device_Utilization.HwMonitor
{
    internal class MetricValueOperator
    {
        public static Evritra.PluginUtilities.PluginHostInvokerV1 _pluginHost;
        /// <summary>
        /// Turns on the per-value debug logging in ConvertSensorToMetric; it stays off unless set
        /// to true.
        /// </summary>
        private static bool _logSensorValues = false;
        /// <summary>
        /// Returns null when there are no metrics at all.
        /// </summary>
        public static DeviceUtilizationEvent ConvertFromHwMonitorMetrics(IEnumerable<Requirement> requirements, IEnumerable<HwMonitorMetric> metrics)
        {
            var toAggregateIsFalse = requirements.Where(x => !x.Aggregate);
            var toAggregateIsTrue = requirements.Where(x => x.Aggregate);
            var firstMetric = metrics.FirstOrDefault();
            if (firstMetric == null)
            {
                return null;
            }

            var result = new DeviceUtilizationEvent
            {
                SampleInterval = XmlConvert.ToString(RequirementsProvider.SampleRate),
                WindowRange = XmlConvert.ToString(RequirementsProvider.SampleWindow),
                WindowEnd = firstMetric.End.ToString("o"),
                WindowStart = firstMetric.Start.ToString("o"),
                Metrics = new List<UtilizationMetric>()
            };
            foreach (var req in toAggregateIsFalse)
            {
                _pluginHost?.LogMessage(Evritra.PluginUtilities.LogSeverity.Error, $" Aggregating false for {req.HardwareType} {req.SensorType} {req.SensorName} ");
                // Several sensors can match one requirement, e.g. one per drive, and each becomes
                // its own metric.
                foreach (var m in metrics.Where(m => m.HardwareType == req.HardwareType && m.SensorType == req.SensorType && m.SensorName.Equals(req.SensorName, StringComparison.InvariantCultureIgnoreCase)))
                {
                    result.Metrics.Add(new UtilizationMetric(m));
                }
            }
            
            foreach(var req in toAggregateIsTrue)
            {
                _pluginHost?.LogMessage(Evritra.PluginUtilities.LogSeverity.Error, $" Aggregating true for {req.HardwareType} {req.SensorType} {req.SensorName} ");
                var matchingMetrics = metrics.Where(m => m.HardwareType == req.HardwareType && m.SensorType == req.SensorType && m.SensorName.Equals(req.SensorName, StringComparison.InvariantCultureIgnoreCase));
                if (matchingMetrics.Any())
                {
                    var firstItem = matchingMetrics.First();
                    // The seed is the first matching metric itself, so its fields are summed in
                    // place and aggregatedItem is the same object as firstItem. For two drives at
                    // 40 and 60 percent Used Space, Avg becomes 100. Any NaN field makes that sum
                    // NaN.
                    var aggregatedItem = matchingMetrics.Skip(1).Aggregate(firstItem,
                        (aggregated, single) =>
                        {
                            aggregated.Avg += single.Avg;
                            aggregated.Min += single.Min;
                            aggregated.Max += single.Max;
                            aggregated.Med += single.Med;

                            return aggregated;
                        }
                    );
                    firstItem.HardwareName = "Aggregated";
                    // The "_Aggregated" suffix is what SensitivityAnalyzer strips to find the
                    // filter config for the metric.
                    firstItem.SensorName = firstItem.SensorName + "_Aggregated";
                    result.Metrics.Add(new UtilizationMetric(aggregatedItem));
                }
            }

            return result;
        }

        /// <summary>
        /// Walks each top-level hardware and one level of its sub-hardware; with negated set, it
        /// returns the sensors that do not match instead.
        /// </summary>
        public static IEnumerable<ISensor> GetSensors(IComputer computer, IEnumerable<Requirement> filter, bool negated = false)
        {
            var sensors = new List<ISensor>();
            foreach (var hardware in computer.Hardware)
            {
                foreach (var subHardware in hardware.SubHardware)
                {
                    sensors.AddRange(FilterSensors(subHardware.Sensors, filter, negated));
                }
                sensors.AddRange(FilterSensors(hardware.Sensors, filter, negated));
            }
            return sensors;
        }

        public static IEnumerable<HwMonitorMetric> GetSpecificComputerMetrics(IEnumerable<ISensor> sensors)
        {
            // ToArray forces every conversion before the buffers are cleared; a deferred Select
            // would read the sensors only after ClearValues had emptied them.
            var converted = sensors.Select(x => ConvertSensorToMetric(x)).ToArray();
            //refresh sensors, to get records since last update
            foreach (var sensor in sensors)
            {
                sensor.ClearValues();
                sensor.ResetMax();
                sensor.ResetMin();
            }
            return converted;
        }

        /// <summary>
        /// A sensor is kept when any requirement with the same hardware type and sensor type names
        /// it, ignoring case.
        /// </summary>
        public static IEnumerable<ISensor> FilterSensors(IEnumerable<ISensor> sensors, IEnumerable<Requirement> filters, bool negated = false)
        {
            return sensors.Where(sensor =>
            {
                var result = filters.Where(filter =>
                        filter.HardwareType == sensor.Hardware.HardwareType &&
                        filter.SensorType == sensor.SensorType)
                    .Select(x => x.SensorName)
                    .Contains(sensor.Name, StringComparer.InvariantCultureIgnoreCase);

                return negated ? !result : result;
            });
        }

        public static HwMonitorMetric ConvertSensorToMetric(ISensor sensor)
        {
            
            // Quantity and the Start/End bounds count every buffered sample, NaN ones included;
            // with no samples, Start and End are default DateTime.
            var metricTimestamp = sensor.Values.Select(x => x.Time).OrderBy(x => x);
            var nonNullValues = sensor.Values.Select(x => x.Value).Where(x => !float.IsNaN(x));

            if (_logSensorValues)
            {
                foreach (var sensorValue in sensor.Values)
                {
                    _pluginHost?.LogMessage(Evritra.PluginUtilities.LogSeverity.Error, $" Sensor {sensor.Name} Value {sensorValue.Value.ToString()}");
                }

                foreach (var val in nonNullValues)
                {
                    _pluginHost?.LogMessage(Evritra.PluginUtilities.LogSeverity.Error, $" Non Null Values Sensor {sensor.Name} Value {val.ToString()}");
                }

                _pluginHost?.LogMessage(Evritra.PluginUtilities.LogSeverity.Error, $" Sensor {sensor.Name} Min {sensor.Min.ToString()}");
                _pluginHost?.LogMessage(Evritra.PluginUtilities.LogSeverity.Error, $" Sensor {sensor.Name} Max {sensor.Max.ToString()}");

            }

            // With no usable samples, the average falls back to the sensor's current reading, and
            // min and max become NaN.
            var avg = nonNullValues.Any() ? nonNullValues.Average() : sensor.Value;
            var min = nonNullValues.Any() ? nonNullValues.Min() : float.NaN;
            var max = nonNullValues.Any() ? nonNullValues.Max() : float.NaN;
            var valuesList = nonNullValues.ToList();

            float medianValue = float.NaN;

            if (valuesList.Any())
            {
                // Median of the sorted values: [3,1,4,2] sorts to [1,2,3,4], giving (2+3)/2 = 2.5;
                // [5,1,3] sorts to [1,3,5], giving index 1 = 3.
                valuesList.Sort();
                int count = valuesList.Count;
                if (count % 2 == 0)
                {
                    medianValue = (valuesList[count / 2 - 1] + valuesList[count / 2]) / 2;
                }
                else
                {
                    medianValue = valuesList[count / 2];
                }
            }
            else
            {
                medianValue = sensor.Value ?? float.NaN;
            }


            // Prefers the minimum the sensor tracked itself and falls back to the one computed
            // from the buffer.
            var minToConvert = sensor.Min ?? min;

            // A tracked 0 is replaced when the buffer gives a real nonzero minimum; e.g.
            // sensor.Min 0 with values [12, 15] yields 12.
            if (float.IsNaN(minToConvert) || (0 == minToConvert && !float.IsNaN(min) && min != 0)) 
            {
                minToConvert = min;
            }

            var maxToConvert = sensor.Max ?? max;

            // Same rule for the maximum: a tracked 0 or NaN gives way to the buffer's maximum.
            if (float.IsNaN(maxToConvert) || (0 == maxToConvert && !float.IsNaN(max) && max != 0))
            {
                maxToConvert = max;
            }

            return new HwMonitorMetric
            {
                HardwareType = sensor.Hardware.HardwareType,
                HardwareName = sensor.Hardware.Name,
                SensorName = sensor.Name,
                SensorType = sensor.SensorType,
                SensorPath = sensor.Identifier.ToString(),
                Quantity = metricTimestamp.Count(),
                Avg = avg ?? float.NaN,
                // if avg or min or max is 0, then the value is not reported and used to show false, we assume some sane data from avg/min/max 
                Min = minToConvert,
                Max = maxToConvert,
                Start = metricTimestamp.FirstOrDefault(),
                End = metricTimestamp.LastOrDefault(),
                Med = medianValue,
            };
        }
    }
}
