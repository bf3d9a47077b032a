/*
 * Wraps an odometer reading in an item event for the "EvritraOdometer" dataset and passes it to
 * the shared logging provider. LogTelemetry first fills a fresh event with fixed dataset fields
 * and the current time, then adds the reading's items under the "Items" key.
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
    public class EvritraOdometerTelemetryLogger
    {
        private PluginHostInvokerV1 _pluginHost = null;
        EventDataLoggingProvider loggingProvider = new EventDataLoggingProvider();
        public EvritraOdometerTelemetryLogger(PluginHostInvokerV1 pluginHost)
        {
            _pluginHost = pluginHost;
        }

        /// <summary>
        /// Sets every header field the event needs and gives it an empty ItemData, which
        /// LogTelemetry then fills.
        /// </summary>
        private void CreateEvritraOdometerDataset(ref ItemEvent template)
        {
            template.DatasetId = Guid.Parse(Evritra.CoreTelemetryPlugin.Odometer.datasetId);
            template.DatasetName = "EvritraOdometer";
            template.SourceComponent = "UDC/EvritraOdometer";
            template.SchemaVer = "2.0";
            template.ItemContextId = null;
            template.DeviceContextId = null;
            template.DatasetContextId = null;
            DateTime currentTime = DateTime.Now;
            // Drops the sub-second ticks but keeps Kind, e.g. 10:15:42.738 becomes 10:15:42.
            currentTime = new DateTime(currentTime.Ticks - (currentTime.Ticks % TimeSpan.TicksPerSecond), currentTime.Kind);
            template.ItemTime = currentTime;
            template.ItemName = "OdometerReadingEvent";
            template.ItemId = Guid.Parse("0169FB38-8A63-4274-B86A-CD07F7CAF42C");
            // Source is given the same GUID as ItemId.
            template.Source = Guid.Parse("0169FB38-8A63-4274-B86A-CD07F7CAF42C");
            template.ItemData = new Dictionary<string, object>();
        }
        /// <summary>
        /// A null event is only logged as a warning and returned from, so no item event is written.
        /// </summary>
        public void LogTelemetry(OdometerReadingEvent odometerEvent)
        {
            if (odometerEvent == null)
            {
                // With a null plugin host the warning is silently dropped.
                _pluginHost?.LogMessage(LogSeverity.Warning, MethodBase.GetCurrentMethod().Name + ":: empty data");
                return; 
            }

            ItemEvent template = new ItemEvent();
            CreateEvritraOdometerDataset(ref template);

            template.ItemData.Add("Items", odometerEvent.OdometerTelemetryItems);

            loggingProvider.LogEvent(template);
        }
    }
}
