/*
 * Checks the plugin's utilization logging. Each sample window produces a UtilizationMetricEvent,
 * and later windows drop metrics that have not moved past their sensitivity. Config changes keep,
 * restart or stop the monitor, a power-resume entry restarts the window, and stopping the host
 * ends every job. The theory calls SensitivityAnalyzer directly, with a baseline seeded in
 * MetricsBaselineCache, and checks both which metrics survive and which baseline is left behind.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CoreTelemetryPlugin.Device_Utilization.HwMonitor;
using CoreTelemetryPlugin.Device_Utilization.HwMonitor.Device_Utilization;
using Xunit;

namespace Evritra.CoreTelemetryPlugin.Tests
{
    public class DeviceUtilizationTests : TelemetryTestBase
    {
        // Memory changes far less than 1000 % between windows, so only its first window reports it.
        private static string UtilizationConfig(int memorySensitivity, bool enabled = true) => Config(Dataset(Utilization,
            new { metricsFilter = new Dictionary<string, object> { ["Memory"] = new { minimumValue = 0, sensitivityPercentage = memorySensitivity } } }, enabled));

        /// <summary>
        /// Names of the metrics in the utilization event at that index, in event order.
        /// </summary>
        private static List<string> MetricNames(int index) =>
            Data(Events(Utilization)[index], "Metrics").Select(m => (string)m["Name"]).ToList();

        [Fact]
        public void EachWindowLogsItsMetrics_LaterWindowsFiltered_ConfigChangesRestartOrStop()
        {
            // Memory's first window seeds its baseline and is reported; the second window is
            // measured against a 1000 % bar and drops it.
            Start(UtilizationConfig(1000));
            Assert.True(WaitFor(() => Events(Utilization).Count >= 2), Host.Output);
            var first = Events(Utilization)[0];
            Assert.Equal("UtilizationMetricEvent", first.ItemName);
            // The custom sample_window (HKLM\SOFTWARE\Evritra\UDC\CustomSettings) sets the window.
            Assert.Equal("PT1S", (string)Data(first, "WindowRange"));
            var memory = Data(first, "Metrics").Single(m => (string)m["Name"] == "Memory");
            Assert.True((float)memory["Min"] <= (float)memory["Avg"] && (float)memory["Avg"] <= (float)memory["Max"]);
            Assert.Contains("CPU Total", MetricNames(1));
            Assert.DoesNotContain("Memory", MetricNames(1));

            // An identical config leaves the running monitor alone.
            ReceiveConfig(UtilizationConfig(1000));
            Assert.Contains("DUMetrics config unchanged - skipping HW monitor restart", Host.Output);

            int before = Events(Utilization).Count;
            // A different sensitivity counts as a changed config, so the monitor restarts.
            ReceiveConfig(UtilizationConfig(2000));
            Assert.Contains("ConfigUpdate - restarted HW monitor task", Host.Output);
            Assert.True(WaitFor(() => Events(Utilization).Count > before), Host.Output);
            // Memory reappears in the first window after the restart, though a 2000 % change is
            // never reached, so that window is treated as a first one.
            Assert.Contains("Memory", MetricNames(before));

            ReceiveConfig(UtilizationConfig(2000, enabled: false));
            Assert.Contains("ConfigDisabled - HW monitor task stopped", Host.Output);
            int stopped = Events(Utilization).Count;
            // 1.2 s outlasts the 1 s window, so a task still running would have logged at least
            // one more event.
            Thread.Sleep(1200);
            Assert.Equal(stopped, Events(Utilization).Count);
        }

        [Fact]
        public void PowerResumeEntry_RestartsTheRunningWindow()
        {
            Start(UtilizationConfig(1000));
            Assert.True(WaitFor(() => Events(Utilization).Count >= 1), Host.Output);
            Host.Host.Execute("power-resume");
            WaitForOutput("power resume observed - restarting the sample window");
        }

        [Fact]
        public void Stop_EndsEveryJob_AndLogsTheDriverCleanUpFailure()
        {
            // Gives the location job a position to read, so it runs alongside the utilization and
            // odometer jobs.
            System.IO.File.WriteAllText(System.Environment.GetEnvironmentVariable("GEOLOCATION_FILE"), "52.2 0.12");
            Start(Config(Dataset(Utilization), Dataset(OdometerId), LocationTests.LocationDataset(LocationTests.PublicKeyPem)));
            Assert.True(WaitFor(() => Events(Utilization).Count >= 1), Host.Output);
            Host.Host.StopAll();
            foreach (var line in new[] { "PluginStop - HW monitor task stopped", "device location collection stopped",
                "stopped watching the System event log", "An error occurred while stopping R0CoretelemetryPlugin",
                "An error occurred while stopping InpOutx64", "Stop message received by CoreTelemetryPlugin" })
            {
                // The driver clean-up failures appear as logged errors among the stop messages,
                // and StopAll still returns.
                Assert.Contains(line, Host.Output);
            }
            // The host's own stop line, matched with either line ending.
            Assert.Matches("Info: Stop\\r?\\n", Host.Output);
            int count = Events(Utilization).Count;
            Thread.Sleep(1200);
            Assert.Equal(count, Events(Utilization).Count);
        }

        public static IEnumerable<object[]> SensitivityCases => new[]
        {
            // baseline, average, minimum, sensitivity %, reported
            new object[] { -1f, 30f, 10f, 10f, true },   // first value: seeds the baseline, reported
            new object[] { 50f, 56f, 10f, 10f, true },   // 12 % change meets 10 %
            new object[] { 50f, 52f, 10f, 10f, false },  // 4 % change does not
            new object[] { 50f, 52f, 10f, -1f, true },   // sensitivity off: at or above the minimum always
            new object[] { 50f, 5f, 10f, 10f, true },    // dropping below the minimum: reported once
            new object[] { 8f, 5f, 10f, 10f, false },    // staying below the minimum: never
            new object[] { 8f, 12f, 10f, 10f, true },    // rising past the minimum by more than 10 %
        };

        [Theory]
        [MemberData(nameof(SensitivityCases))]
        public void SensitivityAnalyzer_KeepsOnlyMetricsPastTheirThresholds(float baseline, float avg, float minimum, float sensitivity, bool reported)
        {
            // -1 stands for no baseline: the cache is emptied, so Memory arrives as a first value.
            MetricsBaselineCache.SetUpdatedMetricValues(baseline == -1f ? new Dictionary<string, float>() : new Dictionary<string, float> { ["Memory"] = baseline });
            var utilizationEvent = new DeviceUtilizationEvent
            {
                Metrics = new List<UtilizationMetric>
                {
                    new UtilizationMetric(new HwMonitorMetric { SensorName = "Memory", Avg = avg }),
                    new UtilizationMetric(new HwMonitorMetric { SensorName = "CPU Total", Avg = 1f }),
                    new UtilizationMetric(new HwMonitorMetric { SensorName = "Used Space", Avg = float.NaN })
                }
            };
            var filter = new Dictionary<string, MetricFilterConfig> { ["Memory"] = new MetricFilterConfig { MinimumValue = minimum, SensitivityPercentage = sensitivity } };

            // Only Memory has a filter entry; the other two metrics exercise the default paths.
            var names = new SensitivityAnalyzer(null).GetEventsApplicableToLog(utilizationEvent, filter).Metrics.Select(m => m.Name).ToList();

            Assert.Equal(reported, names.Contains("Memory"));
            Assert.Contains("CPU Total", names);          // no filter entry: kept
            Assert.DoesNotContain("Used Space", names);   // NaN average: dropped
            // The baseline moves to the average only when the metric is reported. In the last row
            // the change from 8 to 12 is (12 − 8) / 8 = 50 %, past 10 %, so the baseline becomes
            // 12. In the row with an average of 52 it stays at 50.
            Assert.Equal(reported ? avg : baseline, MetricsBaselineCache.GetBaseline("Memory"));
        }
    }
}
