/*
 * Turns a device utilization sample into an item event for the "DeviceUtilizationMetrics" dataset.
 * The window fields are copied as they are, and each metric becomes a dictionary built by
 * reflection over the properties of UtilizationMetric. Name is always kept, while other properties
 * are kept only when their text parses as a float that is not NaN. Metrics that fail IsValid, and
 * properties that are dropped, are reported as warnings through the plugin host if one is set. The
 * finished event goes to the shared logging provider.
 */
using CoreTelemetryPlugin.Device_Utilization.HwMonitor;
using Evritra.PluginUtilities;
using System;
using System.Runtime.CompilerServices;
using Evritra.Udc.TelemetrySdk.datasets;
using System.Collections.Generic;
using System.Reflection;

namespace CoreTelemetryPlugin.Telemetry
{ 

    public class UtillizationMetricsTelemetryLogger
    {
        private PluginHostInvokerV1 _pluginHost = null;
        EventDataLoggingProvider loggingProvider = new EventDataLoggingProvider();
        public UtillizationMetricsTelemetryLogger(PluginHostInvokerV1 pluginHost)
        {
            _pluginHost = pluginHost;
        }
        /// <summary>
        /// Built the same way as the odometer template, with the time cut to whole seconds.
        /// </summary>
        private void CreateTemplateDataset(ref ItemEvent template)
        {
            template.DatasetId = Guid.Parse("0F9D8876-4808-42C0-A508-150E828D0AA5");
            template.DatasetName = "DeviceUtilizationMetrics";
            template.SourceComponent = "UDC/DeviceUtilizationMetrics";
            template.SchemaVer = "2.0";
            template.ItemContextId = null;
            template.DeviceContextId = null;
            template.DatasetContextId = null;
            DateTime currentTime = DateTime.Now;
            currentTime = new DateTime(currentTime.Ticks - (currentTime.Ticks % TimeSpan.TicksPerSecond), currentTime.Kind);
            template.ItemTime = currentTime;
            template.ItemName = "UtilizationMetricEvent";
            template.ItemId = Guid.Parse("3069D26D-38A7-418E-A2A0-8A60FB270E49");
            template.Source = Guid.Parse("3069D26D-38A7-418E-A2A0-8A60FB270E49");
            template.ItemData = new Dictionary<string, object>(); 
        }

        public void LogTelemetry(DeviceUtilizationEvent metrics)
        {
            ItemEvent template = new ItemEvent();
            CreateTemplateDataset(ref template);

            template.ItemData.Add("SampleInterval", metrics.SampleInterval);
            template.ItemData.Add("WindowRange", metrics.WindowRange);
            template.ItemData.Add("WindowStart", metrics.WindowStart);
            template.ItemData.Add("WindowEnd", metrics.WindowEnd);
            // Collects one dictionary for each metric that passes IsValid.
            List<Dictionary<string, object>> payLoad = new List<Dictionary<string, object>>();

            foreach (UtilizationMetric metric in metrics.Metrics)
            {
                if (metric.IsValid())
                {
                    Dictionary<string, object> metricDataset = new Dictionary<string, object>();
                    // Reflection walks every public instance property, so a property added to
                    // UtilizationMetric shows up in the payload without changes here.
                    foreach (PropertyInfo property in typeof(UtilizationMetric).GetProperties())
                    {
                        float value = Single.NaN;
                        // Name skips parsing. Other values go through ToString and float parsing,
                        // so 42.5 is kept, text like "n/a" is dropped with a warning, and "NaN"
                        // parses but is caught by the next check.
                        if (property.Name == "Name" || Single.TryParse(property.GetValue(metric).ToString(), out value))
                        {
                            if (property.Name == "Name" || !Single.IsNaN(value))
                            {
                                // The original property value is stored, not the parsed float.
                                metricDataset[property.Name] = property.GetValue(metric);
                            }
                            else
                            {
                                _pluginHost?.LogMessage(LogSeverity.Warning, MethodBase.GetCurrentMethod().Name + ":: Discarding the sensor value (NaN) " + value + " for " + property.Name + " of " + metric.Name);
                            }
                        }
                        else
                        {
                            _pluginHost?.LogMessage(LogSeverity.Warning, MethodBase.GetCurrentMethod().Name + ":: Not able parse the sensor value " + property.Name + " of " + metric.Name);
                        }
                    }
                    // Added even if some properties were dropped, so a dictionary may hold little
                    // more than Name.
                    payLoad.Add(metricDataset);
                }
                else
                {
                    _pluginHost?.LogMessage(LogSeverity.Warning, MethodBase.GetCurrentMethod().Name + ":: Not able collect the metric " + metric.Name + " all properties returned NaN.");
                }
            }
            // Added even when no metric is valid, in which case the event carries an empty list.
            template.ItemData.Add("Metrics", payLoad);
            loggingProvider.LogEvent(template);
        }
    }
}
