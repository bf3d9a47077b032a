/*
 * Exercises the telemetry plug-in's odometer dataset: each test writes a WMI class file into the
 * host's state, starts the plug-in through a device config and reads back the item events stored
 * under OdometerId. WriteOdometerInstances has to come before Start, because reading Host is what
 * creates the host and points the WMI folder variable at its state. The first test also swaps the
 * event store folder between config updates, to show that a stored reading for the day holds back
 * collection.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Evritra.Udc.TelemetrySdk;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Evritra.CoreTelemetryPlugin.Tests
{
    public class OdometerTests : TelemetryTestBase
    {
        /// <summary>
        /// Every counter is declared as a string except CPU_Uptime, whose declared type the caller
        /// picks. The anonymous objects serialize with their member names as the property names.
        /// </summary>
        private void WriteOdometerInstances(string cpuUptimeType, params object[] instances)
        {
            var properties = new JObject
            {
                ["SystemID"] = "string", ["Battery_cycles"] = "string", ["CPU_Uptime"] = cpuUptimeType,
                ["Shock_events"] = "string", ["SSD_Read_Write_count"] = "string", ["Thermal_events"] = "string"
            };
            Host.WriteState(Path.Combine("wmi", "root", "Evritra", "Evritra_Odometer.json"),
                new JObject { ["properties"] = properties, ["instances"] = JArray.FromObject(instances) }.ToString());
        }

        /// <summary>
        /// Lower-case hex of the SHA-256 of the UTF-8 bytes, which is the form SystemIdHash is
        /// checked against.
        /// </summary>
        private static string Sha256(string text) =>
            string.Concat(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));

        private void ConfigureOdometer(bool enabled) => ReceiveConfig(Config(Dataset(OdometerId, enabled: enabled)));

        [Fact]
        public void OneReadingADay_FromTheWmiInstances_InvalidCountersLeftOut()
        {
            // The second instance has an invalid value in every counter, so the assertions below
            // show which values are dropped and which become empty strings.
            WriteOdometerInstances("string",
                new { SystemID = "PF3-TEST", Battery_cycles = "Battery1: 212", CPU_Uptime = "5184000", Shock_events = "3", SSD_Read_Write_count = "Read: 187;Write: 91", Thermal_events = "1" },
                new { SystemID = "PF3-BAD", Battery_cycles = "B1: 12x;B2: 40", CPU_Uptime = "12h", Shock_events = "", SSD_Read_Write_count = "No SSD data found", Thermal_events = "-1" });
            // Starting disabled and then enabling through Receive-DeviceConfig makes the config
            // update the thing that starts the collecting handler.
            Start(Config(Dataset(OdometerId, enabled: false)));
            ConfigureOdometer(true);
            Assert.True(WaitFor(() => Events(OdometerId).Count == 1), Host.Output);

            var reading = Events(OdometerId)[0];
            Assert.Equal("OdometerReadingEvent", reading.ItemName);
            var items = (JArray)Data(reading, "Items");
            Assert.Equal(Sha256("PF3-TEST"), (string)items[0]["SystemIdHash"]);
            Assert.Equal("[{\"Battery1\":\"212\"}]", items[0]["BatteryCycles"].ToString(Newtonsoft.Json.Formatting.None));
            Assert.Equal("[{\"Read\":\"187\"},{\"Write\":\"91\"}]", items[0]["SsdReadWriteCount"].ToString(Newtonsoft.Json.Formatting.None));
            Assert.Equal(new[] { "5184000", "3", "1" }, new[] { "CpuUptime", "ShockEvents", "ThermalEvents" }.Select(p => (string)items[0][p]));
            // Of "B1: 12x;B2: 40", only the pair with a numeric value survives.
            Assert.Equal("[{\"B2\":\"40\"}]", items[1]["BatteryCycles"].ToString(Newtonsoft.Json.Formatting.None));
            Assert.Empty(items[1]["SsdReadWriteCount"]);
            // "12h", "" and "-1" each come out as an empty string; the properties are not removed.
            Assert.Equal(new[] { "", "", "" }, new[] { "CpuUptime", "ShockEvents", "ThermalEvents" }.Select(p => (string)items[1][p]));

            // Disabled stops the handler the config update started; enabled again within the day
            // waits for the day's end.
            ConfigureOdometer(false);
            Assert.Contains("ConfigUpdate::OdometerDataset not enabled in conf.", Host.Output);
            ConfigureOdometer(true);
            // An immediate collection would have been stored within this time, so a count still at
            // one shows that the day's reading holds it back.
            Thread.Sleep(700);
            Assert.Single(Events(OdometerId));

            // With no reading in the store yet, the restarted handler collects at once.
            ConfigureOdometer(false);
            // Events reads the store through this same variable, so the wait below counts only
            // readings in the new, empty folder.
            Environment.SetEnvironmentVariable(EventDataLogging.DirectoryVariable, Path.Combine(Path.GetTempPath(), "evritra-odometer-" + Guid.NewGuid().ToString("N")));
            ConfigureOdometer(true);
            Assert.True(WaitFor(() => Events(OdometerId).Count == 1), Host.Output);
        }

        [Fact]
        public void ACollectionThatFails_WaitsBeforeTheNextOne()
        {
            // A counter that is not a string fails the whole collection.
            WriteOdometerInstances("uint32", new { SystemID = "PF3-TEST", CPU_Uptime = 5 });
            Start(Config(Dataset(OdometerId)));
            WaitForOutput("CollectOdometerData + Start collecting");
            Thread.Sleep(700);
            // After 700 ms there is still a single "Start collecting" line, so the failure brought
            // no immediate retry, and nothing was stored.
            Assert.Single(Regex.Matches(Host.Output, "CollectOdometerData \\+ Start collecting"));
            Assert.Empty(Events(OdometerId));
        }
    }
}
