using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Evritra.Tests;
using Evritra.Udc.TelemetrySdk;
using Evritra.Udc.TelemetrySdk.datasets;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

// The plug-in keeps process-wide state (its host singleton, the sample window, the baselines),
// as in the service, where one instance runs per process: these tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Evritra.CoreTelemetryPlugin.Tests
{
    /// <summary>
    /// A UdcHost with the telemetry plug-in loaded, over fresh state: its own telemetry store,
    /// location device file and WMI repository; custom settings on with a 1 s sample window.
    /// </summary>
    public abstract class TelemetryTestBase : IDisposable
    {
        public const string Utilization = "0F9D8876-4808-42C0-A508-150E828D0AA5";
        public const string OdometerId = "FB593540-D1E3-41C4-B73E-9839DBA58C33";
        public const string Location = "5E2123BA-4203-475F-B733-A1EED2434D04";
        private TestHost _host;

        protected TelemetryTestBase()
        {
            // TestHost points the registry at a folder of this test run before first use.
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(TestHost).TypeHandle);
            var root = Path.Combine(Path.GetTempPath(), "evritra-telemetry-test-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable(EventDataLogging.DirectoryVariable, Path.Combine(root, "store"));
            Environment.SetEnvironmentVariable("GEOLOCATION_FILE", Path.Combine(root, "location.txt"));
            Directory.CreateDirectory(root);
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Evritra\UDC\CustomSettings"))
            {
                key.SetValue("sample_window", "00:00:01");
            }
        }

        /// <summary>The host, created on first use (after the test set its environment).</summary>
        protected TestHost Host
        {
            get
            {
                if (_host == null)
                {
                    // A new service process: the plug-in's host singleton is set by the first instance.
                    typeof(CoreTelemetryPlugin).GetNestedType("PluginHostSingleton", BindingFlags.NonPublic)
                        .GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
                    _host = new TestHost(typeof(CoreTelemetryPlugin));
                    Environment.SetEnvironmentVariable("EVRITRA_WMI_DIR", Path.Combine(_host.StateDir, "wmi"));
                    _host.WriteState("host.json", "{\"isCustomSettingEnabled\": true}");
                }
                return _host;
            }
        }

        protected void Start(string configPolicy)
        {
            Host.WriteState("deviceConfig.json", configPolicy);
            Host.Host.InitAll();
        }

        protected string Notify(string command, string data) => Host.Notify("CoreTelemetryPlugin", command, data);

        protected void ReceiveConfig(string configPolicy) =>
            Notify("Receive-DeviceConfig", new JObject { ["configPolicy"] = configPolicy }.ToString());

        public static string Dataset(string id, object settings = null, bool enabled = true)
        {
            var dataset = new Dictionary<string, object>
            {
                ["dataset_id"] = id,
                ["dataset_enable"] = enabled,
                ["applicability_filter"] = new[] { new { os = "windows" } }
            };
            if (settings != null) dataset["dataset_settings"] = settings;
            return JsonConvert.SerializeObject(dataset);
        }

        public static string Config(params string[] datasets) =>
            "{\"udc_config\":{\"telemetry_policy\":{\"datasets\":[" + string.Join(",", datasets) + "]},\"config_policy\":{\"app_settings\":[]}}}";

        public static List<ItemEvent> Events(string datasetId) =>
            EventDataLogging.NewEventDataLogging().GetItemEvents(Guid.Parse(datasetId), null, null, SourceType.All);

        public static JToken Data(ItemEvent itemEvent, string name) => JToken.FromObject(itemEvent.ItemData[name]);

        public static bool WaitFor(Func<bool> condition, int milliseconds = 10000)
        {
            var until = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (!condition())
            {
                if (DateTime.UtcNow > until) return false;
                Thread.Sleep(50);
            }
            return true;
        }

        protected void WaitForOutput(string text, int milliseconds = 10000) =>
            Assert.True(WaitFor(() => Host.Output.Contains(text), milliseconds), "no \"" + text + "\" in:\n" + Host.Output);

        public static void AddApplication(string name, string version, string publisher)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + name))
            {
                key.SetValue("DisplayName", name);
                key.SetValue("DisplayVersion", version);
                key.SetValue("Publisher", publisher);
                key.SetValue("EstimatedSize", 1024);
            }
        }

        public void Dispose()
        {
            _host?.Dispose();
        }
    }
}
