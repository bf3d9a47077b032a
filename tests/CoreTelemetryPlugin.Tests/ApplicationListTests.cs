/*
 * Checks CoreTelemetryPlugin's installed-application list in two ways. In process, the
 * SaveAppListToFile command writes the list together with a metadata file holding its hash. Out of
 * process, UdcHost runs as a non-root user, and the test drives it through standard input and
 * counts the application uploads reported on its output. The constructor registers two
 * applications in reverse alphabetical order, which both tests rely on to see sorting.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Evritra.CoreTelemetryPlugin.Tests
{
    public class ApplicationListTests : TelemetryTestBase
    {
        public ApplicationListTests()
        {
            // Zeta is added first, so a list with Alpha ahead of it can only come from sorting.
            AddApplication("Zeta Viewer", "2.1", "Zeta Ltd");
            AddApplication("Alpha Editor", "1.0.3", "Alpha Inc");
        }

        [Fact]
        public void SaveAppListToFile_WritesTheSortedListAndItsHash()
        {
            // The folder is not created here, so the command has to create it.
            var folder = Path.Combine(Path.GetTempPath(), "evritra-applist-" + Guid.NewGuid().ToString("N"));
            Start(Config());
            // An empty reply is the success answer.
            Assert.Equal("", Notify("SaveAppListToFile", folder));

            var text = File.ReadAllText(Path.Combine(folder, "appList.json"));
            var apps = JObject.Parse(text)["Applications"].Select(a => (string)a["Name"]).ToList();
            Assert.True(apps.IndexOf("Alpha Editor") >= 0 && apps.IndexOf("Alpha Editor") < apps.IndexOf("Zeta Viewer"), text);
            var alpha = JObject.Parse(text)["Applications"].First(a => (string)a["Name"] == "Alpha Editor");
            Assert.Equal(new[] { "1.0.3", "Alpha Inc", "1024", "windows-legacy" }, new[] { "Version", "Publisher", "Size", "Type" }.Select(p => (string)alpha[p]));
            var metadata = JObject.Parse(File.ReadAllText(Path.Combine(folder, "appListMetadata.json")));
            Assert.Equal("appList.json", (string)metadata["name"]);
            // The hash is the lowercase hex SHA-256 of the file's UTF-8 text, two digits per byte,
            // so any change to the written list changes it.
            Assert.Equal(string.Concat(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2"))), (string)metadata["hash"]);
        }

        /// <summary>
        /// USER context: UdcHost run as a user other than root (nobody, when the tests run as root).
        /// </summary>
        [Fact]
        public void UserContext_UploadsOnRegistrationReconnectAndMqtt_UnsupportedPackageTypesToLcp()
        {
            var root = Path.Combine(Path.GetTempPath(), "evritra-user-" + Guid.NewGuid().ToString("N"));
            var bin = Path.Combine(root, "bin");
            Directory.CreateDirectory(bin);
            // The child process loads its own copies of the assemblies and config files, which the
            // chmod below can open to the other user.
            foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory).Where(f => Regex.IsMatch(f, "\\.(dll|exe|config)$")))
            {
                File.Copy(file, Path.Combine(bin, Path.GetFileName(file)));
            }
            // The device config goes into the state folder before that folder moves under root, so
            // UdcHost finds it at start.
            Host.WriteState("deviceConfig.json", Config());
            var state = Path.Combine(root, "state");
            Directory.Move(Host.StateDir, state);
            Directory.CreateDirectory(Path.Combine(root, "home"));

            var registry = Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH");
            bool asRoot = WindowsIdentity.GetCurrent().IsSystem;
            var start = new ProcessStartInfo(asRoot ? "setpriv" : "mono")
            {
                Arguments = (asRoot ? "--reuid=65534 --regid=65534 --clear-groups mono " : "") +
                            $"\"{bin}/UdcHost.exe\" --state \"{state}\" \"{bin}/Evritra.CoreTelemetryPlugin.dll\"",
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
            };
            start.EnvironmentVariables["HOME"] = Path.Combine(root, "home");
            if (asRoot)
            {
                // The other user must read and write the copied tree and the registry folder named
                // by MONO_REGISTRY_PATH; capital X adds execute to directories and to files that
                // are already executable, not to every file.
                Process.Start("chmod", $"-R a+rwX \"{root}\" \"{registry}\"").WaitForExit();
            }

            var output = new StringBuilder();
            using (var process = Process.Start(start))
            {
                // Output lines arrive on another thread, so every write to the buffer and every
                // read of it takes the same lock.
                process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
                process.BeginOutputReadLine();
                Func<string> text = () => { lock (output) return output.ToString(); };
                // One match per application upload that the test server logs; each wait below
                // compares against this running total.
                Func<int> uploads = () => Regex.Matches(text(), "\\[server\\] POST .*/v1/device/applications received").Count;
                Action<int> waitForUploads = n => Assert.True(WaitFor(() => uploads() >= n), text());
                // Sends a console line addressed to the plugin with a getAppList message; a null
                // packageTypes sends an empty cmd_param with no filter.
                Action<string> getAppList = packageTypes => process.StandardInput.WriteLine("CoreTelemetryPlugin getAppList " +
                    new JObject { ["udc-message"] = new JObject { ["action"] = new JObject { ["cmd"] = "getAppList", ["cmd_param"] = packageTypes == null ? new JObject() : new JObject { ["packageTypes"] = packageTypes } } } }.ToString(Newtonsoft.Json.Formatting.None));

                // Registered (pushed after Get-UdcStatus): the list goes up, Alpha before Zeta.
                waitForUploads(1);
                Assert.Contains("Init::user level", text());
                Assert.Matches("Alpha Editor.*Zeta Viewer", text());

                // windows-store alone is not supported, so there is no upload; instead an LCP
                // notice carrying value "4" and a log line appear.
                getAppList("windows-store");
                Assert.True(WaitFor(() => text().Contains("Notify-LCP received")), text());
                Assert.Contains("\\\"value\\\": \\\"4\\\"", text());
                Assert.Contains("packagetypes=windows-store not supported", text());
                // An empty list, a mixed-case list that includes windows-legacy, and no list each
                // upload once more, raising the total to 2, 3 and 4.
                getAppList("");
                waitForUploads(2);
                getAppList("Windows-Legacy,windows-store");
                waitForUploads(3);
                getAppList(null);
                waitForUploads(4);

                // Offline, the MQTT request waits for the reconnect.
                process.StandardInput.WriteLine("network disconnected");
                getAppList(null);
                Assert.True(WaitFor(() => text().Contains("network disconnected - upload on reconnect")), text());
                // Still 4: while offline, the request waits instead of uploading.
                Assert.Equal(4, uploads());
                process.StandardInput.WriteLine("network connected");
                // The reconnect sends the waiting request as the fifth upload.
                waitForUploads(5);

                process.StandardInput.WriteLine("quit");
                Assert.True(process.WaitForExit(10000));
            }
        }
    }
}
