/*
 * Turns the "dataset_settings" block of a dataset JSON object into location-report triggers, a
 * coordinate precision and a data protection key. UpdateTriggers reads each setting on its own,
 * converts it from a string, and clamps it or falls back to false, an empty string or 0 when it is
 * missing or cannot be parsed. The timer interval also goes through ValidateTimerInterval, which
 * keeps it between one minute and one day. IsAnyTriggerEnabled reads the result and only reports
 * true once a key and key id were found.
 */
using Evritra.CoreTelemetryPlugin;
using Evritra.Udc.TelemetrySdk.datasets;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml;

namespace CoreTelemetryPlugin.DeviceLocation
{
    public class DeviceLocationDatasetSettings
    {

        public static readonly Guid datasetId = Guid.Parse("5E2123BA-4203-475F-B733-A1EED2434D04");
        public static readonly string datasetName = "DeviceLocationDataset";

        public static readonly Guid ItemId = Guid.Parse("B320DEDC-ACF6-45B1-9ED8-C318884D845D");
        public static readonly string ItemName = "LocationReportEvent";

        public bool EventTriggerStartup { get; private set; }
        public string EventTriggerTimerInterval { get; private set; }
        public int EventTriggerMoveRadius { get; private set; }
        public int Precision { get; private set; }
        public string DataProtectionPubKey { get; private set; }
        public string DataProtectionPubKeyId { get; private set; }
        public bool HasDPKey { get; private set; }

        /// <summary>
        /// The limits mix units: the lower timer bound is in seconds, the upper one in minutes.
        /// </summary>
        private const int MinTimerIntervalSeconds = 60; //1 min
        private const int MaxTimerIntervalMinutes = 1440; //1 day
        private const int MaxMoveRadius = 5000; //5 Km
        private const int MaxPrecision = 10; // Max number of digits after decimal point, e.g. 52.2059098 has Precision = 7

        /// <summary>
        /// The interval is an XML (ISO 8601) duration string: "PT30S" is 30 seconds, below 60, so
        /// it becomes "PT1M"; "P2D" is 2880 minutes, above 1440, so it becomes "P1D"; "PT10M" stays
        /// as it is; text that will not parse, including "", ends as "" (no timer).
        /// </summary>
        private void ValidateTimerInterval()
        {
            try
            {
                TimeSpan ts = XmlConvert.ToTimeSpan(EventTriggerTimerInterval);
                if (ts.TotalSeconds < MinTimerIntervalSeconds)
                {
                    EventTriggerTimerInterval = "PT1M";
                }
                else if (ts.TotalMinutes > MaxTimerIntervalMinutes)
                {
                    EventTriggerTimerInterval = "P1D";
                }
            }
            catch (FormatException)
            {
                EventTriggerTimerInterval = "";
            }
        }
        /// <summary>
        /// The key check comes first, so with HasDPKey false no trigger counts; an empty interval
        /// string and a radius of 0 mean those triggers are off.
        /// </summary>
        public bool IsAnyTriggerEnabled()
        {
            if(HasDPKey)
            {
                if ( EventTriggerStartup || EventTriggerTimerInterval != ""  || EventTriggerMoveRadius != 0) 
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Must run before IsAnyTriggerEnabled, since that method only reads the properties set
        /// here.
        /// </summary>
        public void UpdateTriggers(JObject dataset)
        {
            // Without a settings block only the three trigger properties are reset; Precision, the
            // key strings and HasDPKey keep their earlier values.
            if (!dataset.ContainsKey("dataset_settings")) {
                EventTriggerStartup = false;
                EventTriggerTimerInterval = "";
                EventTriggerMoveRadius = 0;
                return; 
            }
          
            // Every setting arrives as a string, so the booleans and numbers below are converted
            // from text.
            Dictionary<string, string> datasetSettings = dataset["dataset_settings"].ToObject<Dictionary<string, string>>();

            if (datasetSettings.ContainsKey("eventTriggerStartup"))
            {
                try
                {
                    // Convert.ToBoolean accepts "true" or "false" in any case; other text throws
                    // FormatException and the trigger is turned off.
                    EventTriggerStartup = Convert.ToBoolean(datasetSettings["eventTriggerStartup"]);
                }
                catch (FormatException) { EventTriggerStartup = false; }
                catch (InvalidCastException) { EventTriggerStartup = false; }
            }
            else { EventTriggerStartup = false; }

            if (datasetSettings.ContainsKey("eventTriggerTimerInterval"))
            {
                try
                {
                    // Trimming first lets " PT5M " parse; a null value makes ToString throw, and
                    // the broad catch then turns the timer off.
                    EventTriggerTimerInterval = datasetSettings["eventTriggerTimerInterval"].ToString().Trim();
                    ValidateTimerInterval();
                }
                catch (Exception) { EventTriggerTimerInterval = ""; }
            }
            else { EventTriggerTimerInterval = ""; }

            if (datasetSettings.ContainsKey("eventTriggerMoveRadius"))
            {
                try
                {
                    // Only the upper bound is enforced: "8000" becomes 5000, while negative values
                    // pass through; non-numeric or out-of-range text gives 0.
                    EventTriggerMoveRadius =  Convert.ToInt32(datasetSettings["eventTriggerMoveRadius"]);
                    if (EventTriggerMoveRadius > MaxMoveRadius)
                    {
                        EventTriggerMoveRadius = MaxMoveRadius;
                    }
                }
                catch (FormatException) { EventTriggerMoveRadius = 0; }
                catch (InvalidCastException) { EventTriggerMoveRadius = 0; }
                catch (OverflowException) { EventTriggerMoveRadius = 0; }
            }
            else { EventTriggerMoveRadius = 0; }

            if (datasetSettings.ContainsKey("precision"))
            {
                try
                {
                    // Same pattern as the radius: "12" is capped to 10, and bad text gives 0.
                    Precision = Convert.ToInt32(datasetSettings["precision"]);
                    if(Precision > MaxPrecision)
                    {
                        Precision = MaxPrecision;
                    }
                }
                catch (FormatException) { Precision = 0; }
                catch (InvalidCastException) { Precision = 0; }
                catch (OverflowException) { Precision = 0; }
            }
            else { Precision = 0; }

            // Both the key and its id must be present and non-blank; if either fails, HasDPKey is
            // false but any earlier key strings are left in place.
            if (datasetSettings.ContainsKey("dataProtectionPubKey") &&
               !string.IsNullOrWhiteSpace(datasetSettings["dataProtectionPubKey"]) &&
               datasetSettings.ContainsKey("dataProtectionPubKeyId") &&
               !string.IsNullOrWhiteSpace(datasetSettings["dataProtectionPubKeyId"]))
            {
                DataProtectionPubKey = datasetSettings["dataProtectionPubKey"].ToString().Trim();
                DataProtectionPubKeyId = datasetSettings["dataProtectionPubKeyId"].ToString().Trim();
                HasDPKey = true;
            }
            else
            {
                HasDPKey = false;
            }
            // Precision and the key values are not part of this debug line.
            Evritra.CoreTelemetryPlugin.CoreTelemetryPlugin.LogMessage((int)Evritra.PluginUtilities.LogSeverity.Debug, MethodBase.GetCurrentMethod().Name + " " +
                $"Triggers: EventTriggerStartup = {this.EventTriggerStartup}, " +
                $"EventTriggerTimerInterval = " + this.EventTriggerTimerInterval + ", " +
                $"HasDPKey = {this.HasDPKey}, " +
                $"EventTriggerMoveRadius = {this.EventTriggerMoveRadius}");
        }
    }
}
