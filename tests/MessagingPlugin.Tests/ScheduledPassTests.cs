using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Evritra.MessagingPlugin.Tests
{
    /// <summary>
    /// The scheduled pass (digest download, phase 1, phase 2) as the plug-in's timer runs it. The
    /// timer's first pass comes a minute after Init, so each pass is started by calling the
    /// plug-in's private ProcessMessages, the method the timer calls.
    /// </summary>
    public class ScheduledPassTests
    {
        private const string SampleDownloadedToastId = "5f4e3d2c-1b0a-4987-a6b5-c4d3e2f1a003";
        private const string DigestUrl = "https://messages.digest-host.example/v2/digest";
        private static readonly string EtagFile = Path.Combine(Path.GetDirectoryName(MessagingHost.DownloadedDigest), "digestv2.etag.json");
        private static string TelemetryFile => Path.Combine(Environment.GetEnvironmentVariable("EVRITRA_TELEMETRY_DIR") ?? Path.Combine(Path.GetTempPath(), "evritra-telemetry"),
            "7C1F9721-2D5C-44F7-AB64-FA4545A7BA0B.jsonl");

        private static void Pass(MessagingHost host) =>
            typeof(global::Evritra.MessagingPlugin.MessagingPlugin).GetMethod("ProcessMessages", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(host.Test.Host.Find("MessagingPlugin").Instance, null);

        /// <summary>The Messaging dataset's events for the message.</summary>
        private static string[] Events(string messageId) => File.Exists(TelemetryFile)
            ? File.ReadAllLines(TelemetryFile).Where(l => l.IndexOf(messageId, StringComparison.OrdinalIgnoreCase) >= 0).ToArray() : new string[0];

        /// <summary>
        /// A pass on a thread of its own, for one whose phase 2 waits out the global spacing (a
        /// minute at least) after it has shown a toast: Stop ends that wait.
        /// </summary>
        private static void PassUntil(MessagingHost host, string output, int count = 1)
        {
            System.Threading.Tasks.Task.Run(() => Pass(host));
            Assert.True(SpinWait.SpinUntil(() => Count(host.Output, output) >= count, 20000), "no " + output);
        }

        private static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

        /// <summary>A toast message of the digest (automatic, any geo and language, for this maker).</summary>
        private static JObject Toast(string id, string category = "functional", int priority = 5, string criteria = "{}")
        {
            var message = JObject.Parse(@"{'id':'" + id + @"','name':'toast " + id + @"','category':'" + category + @"',
              'criteria':{'schemaVersion':'2.0','trigger':'Automatic','displayDateStart':'01/01/2024','displayDateStop':'12/31/2099',
                'supportedGeos':['*'],'supportedLangs':['*'],'priority':" + priority + @",'maxDisplayCount':3,'minTimespanBetween':'PT1M',
                'baseFilter':[{'device_manufacturer':'evritra'}],'customFilter':[]},
              'visualVariants':[{'id':'" + id.Substring(0, 8) + @"-1111-4000-8000-000000000000','targetRangeMin':0,'targetRangeMax':100,
                'notifyWithMqtt':true,'expiration':'PT30S','type':'toast',
                'windowsToastXml':'<toast launch=""actionId=body&amp;actionIntent=engaged&amp;actionType=protocol&amp;protocol=https://www.evritra.example/" + id + @"""><visual><binding template=""ToastGeneric""><text>${title}</text></binding></visual><actions><action content=""Open"" arguments=""actionId=open&amp;actionIntent=engaged&amp;actionType=protocol&amp;protocol=https://www.evritra.example/open"" activationType=""foreground""/><action content=""No"" arguments=""actionId=no&amp;actionIntent=decline&amp;actionType=none"" activationType=""foreground""/></actions></toast>',
                'resources':[{'key':'title','values':[{'lang':'en','value':'Title of " + id + @"'}]}]}]}");
            ((JObject)message["criteria"]).Merge(JObject.Parse(criteria));
            return message;
        }

        private static JObject Digest(params JObject[] messages) =>
            new JObject { ["count"] = messages.Length, ["globalConfig"] = new JObject { ["pauseAll"] = false }, ["messages"] = new JArray(messages) };

        /// <summary>
        /// A host whose cached downloaded digest is the given one, checked a moment ago (so the
        /// pass does not download it again), and Init called.
        /// </summary>
        private static MessagingHost HostWithCachedDigest(JObject digest)
        {
            var host = new MessagingHost();
            MessagingHost.WriteDownloadedDigest(MessagingHost.Token(digest));
            using (var key = Registry.Users.CreateSubKey(MessagingHost.UserKey + @"\MessageDigestStatus"))
            {
                key.SetValue("LastMessageDigestTimeStamp", DateTime.Now.ToString("s", CultureInfo.InvariantCulture));
            }
            host.Init();
            return host;
        }

        [Fact]
        public void Pass_DownloadsTheDigestWithItsEtag_ShowsItsToast_ChecksTheWarranty_AndLogsTelemetry_ThenSkipsTheDownloadWithinCheckFrequency()
        {
            File.Delete(EtagFile);
            Registry.Users.DeleteSubKeyTree(MessagingHost.UserKey.Replace(@"Plugins\MessagingPlugin", "warranty"), false);
            using (var host = new MessagingHost())
            {
                host.Init();
                Pass(host);

                Assert.Contains("[server] digest " + DigestUrl + " (geo us, lang ): etag", host.Output);
                Assert.Contains("changed, downloaded and saved", host.Output);
                Assert.Matches(@"\[toast\] shown #\d+ tag " + SampleDownloadedToastId, host.Output);
                Assert.Contains("[server] warranty lookup for serial PF3X7K9Q: Success", host.Output);
                var events = Events(SampleDownloadedToastId);
                foreach (var status in new[] { "Received", "Queued", "Displayed" })
                {
                    Assert.Contains(events, l => l.Contains("\"Status\":\"" + status + "\""));
                }

                // The next pass is within checkFrequency (P1D) and the warranty spacing: neither asked again,
                // and the warranty dates now go to Test-Applicability as tags.
                PassUntil(host, "Phase 2 starting after delay");
                Assert.Contains("messsage is not updated checkFrequencyElapsed:False", host.Output);
                Assert.Equal(1, Count(host.Output, "MessagingPlugin -> CheckEtagNGetDigestNSaveIfValid"));
                Assert.Equal(1, Count(host.Output, "MessagingPlugin -> GetWarrantyInfoAndUpdateTagReg"));
                Assert.Contains("\"warranty_expiry_date\":\"2027-03-31T00:00:00\"", host.Output);
            }
        }
    }
}
