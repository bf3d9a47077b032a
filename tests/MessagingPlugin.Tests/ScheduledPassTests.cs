/*
 * Runs the messaging plug-in's scheduled pass end to end against a test host and checks what it
 * logs, shows, writes to the registry and records as telemetry. Each test first sets up state: a
 * cached or served digest, keys under the user's plug-in registry key, edits to deviceConfig.json,
 * and environment variables that point at fake WMI data, a browser script or a drop folder. It
 * then calls the plug-in's private pass method by reflection and searches the host's output. That
 * output keeps growing for the life of a host, so assertions count or search the whole log rather
 * than the latest pass. PassUntil runs passes that block in phase 2 on background tasks, and
 * Dispose waits for those tasks and clears the toast history before the next test.
 */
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
    public class ScheduledPassTests : IDisposable
    {
        /// <summary>
        /// Holds the background passes started by PassUntil so Dispose can wait for them; tests
        /// that call Pass directly add nothing here.
        /// </summary>
        private readonly System.Collections.Generic.List<System.Threading.Tasks.Task> _passes = new System.Collections.Generic.List<System.Threading.Tasks.Task>();

        /// <summary>
        /// The message id the host's digest server hands out on a real download; tests with a
        /// cached digest check that it is absent.
        /// </summary>
        private const string SampleDownloadedToastId = "5f4e3d2c-1b0a-4987-a6b5-c4d3e2f1a003";
        private const string DigestUrl = "https://messages.digest-host.example/v2/digest";
        /// <summary>
        /// The etag record sits beside the downloaded digest; deleting it forces a full download,
        /// and writing it sets the etag the pass sends.
        /// </summary>
        private static readonly string EtagFile = Path.Combine(Path.GetDirectoryName(MessagingHost.DownloadedDigest), "digestv2.etag.json");
        /// <summary>
        /// A property, so the environment variable is read on every access; without it the file
        /// falls back to a folder under the temp path.
        /// </summary>
        private static string TelemetryFile => Path.Combine(Environment.GetEnvironmentVariable("EVRITRA_TELEMETRY_DIR") ?? Path.Combine(Path.GetTempPath(), "evritra-telemetry"),
            "7C1F9721-2D5C-44F7-AB64-FA4545A7BA0B.jsonl");

        /// <summary>
        /// Invokes the timer's private method on the host's plug-in instance on the calling thread,
        /// so the call returns only when the whole pass, including phase 2, has returned; an
        /// exception inside surfaces wrapped in a TargetInvocationException.
        /// </summary>
        private static void Pass(MessagingHost host) =>
            typeof(global::Evritra.MessagingPlugin.MessagingPlugin).GetMethod("ProcessMessages", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(host.Test.Host.Find("MessagingPlugin").Instance, null);

        /// <summary>The Messaging dataset's events for the message.</summary>
        private static string[] Events(string messageId) => File.Exists(TelemetryFile)
            ? File.ReadAllLines(TelemetryFile).Where(l => l.IndexOf(messageId, StringComparison.OrdinalIgnoreCase) >= 0).ToArray() : new string[0];

        /// <summary>
        /// A pass on a thread of its own, for one whose phase 2 waits out the global spacing (a
        /// minute at least) after it has shown a toast: Stop ends that wait, and the next test
        /// starts once the pass has returned.
        /// </summary>
        private void PassUntil(MessagingHost host, string output, int count = 1)
        {
            // Runs the pass on a task and records it, so a pass still waiting in phase 2 cannot
            // keep the test from going on and is awaited in Dispose.
            _passes.Add(System.Threading.Tasks.Task.Run(() => Pass(host)));
            // Polls for up to 20 s. Because output accumulates, count lets a caller wait for a
            // later occurrence, for example 2 for the second time a line appears.
            Assert.True(SpinWait.SpinUntil(() => Count(host.Output, output) >= count, 20000), "no " + output);
        }

        /// <summary>
        /// Escaping makes brackets and dots in log text literal; the count is of non-overlapping
        /// matches in the whole text.
        /// </summary>
        private static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

        /// <summary>A toast message of the digest (automatic, any geo and language, for this maker).</summary>
        internal static JObject Toast(string id, string category = "functional", int priority = 5, string criteria = "{}")
        {
            // Newtonsoft accepts the single-quoted JSON. The variant id is built from the first 8
            // characters of id, so id must be at least that long. The launch URL ends with the id,
            // and the two actions are an engaged "open" protocol action and a "no" decline. The
            // criteria argument is merged into criteria afterwards with arrays replaced, so an
            // override such as supportedGeos:['de'] swaps out ['*'] instead of adding to it.
            var message = JObject.Parse(@"{'id':'" + id + @"','name':'toast " + id + @"','category':'" + category + @"',
              'criteria':{'schemaVersion':'2.0','trigger':'Automatic','displayDateStart':'01/01/2024','displayDateStop':'12/31/2099',
                'supportedGeos':['*'],'supportedLangs':['*'],'priority':" + priority + @",'maxDisplayCount':3,'minTimespanBetween':'PT1M',
                'baseFilter':[{'device_manufacturer':'evritra'}],'customFilter':[]},
              'visualVariants':[{'id':'" + id.Substring(0, 8) + @"-1111-4000-8000-000000000000','targetRangeMin':0,'targetRangeMax':100,
                'notifyWithMqtt':true,'expiration':'PT30S','type':'toast',
                'windowsToastXml':'<toast launch=""actionId=body&amp;actionIntent=engaged&amp;actionType=protocol&amp;protocol=https://www.evritra.example/" + id + @"""><visual><binding template=""ToastGeneric""><text>${title}</text></binding></visual><actions><action content=""Open"" arguments=""actionId=open&amp;actionIntent=engaged&amp;actionType=protocol&amp;protocol=https://www.evritra.example/open"" activationType=""foreground""/><action content=""No"" arguments=""actionId=no&amp;actionIntent=decline&amp;actionType=none"" activationType=""foreground""/></actions></toast>',
                'resources':[{'key':'title','values':[{'lang':'en','value':'Title of " + id + @"'}]}]}]}");
            ((JObject)message["criteria"]).Merge(JObject.Parse(criteria), new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace });
            // Returned mutable, so callers can still change the visual variant or the toast XML.
            return message;
        }

        /// <summary>
        /// count is kept equal to the number of messages, and pauseAll starts false; the
        /// paused-digest test sets it true on the result.
        /// </summary>
        internal static JObject Digest(params JObject[] messages) =>
            new JObject { ["count"] = messages.Length, ["globalConfig"] = new JObject { ["pauseAll"] = false }, ["messages"] = new JArray(messages) };

        /// <summary>
        /// A host whose cached downloaded digest is the given one, checked a moment ago (so the
        /// pass does not download it again), and Init called.
        /// </summary>
        private static MessagingHost HostWithCachedDigest(JObject digest, Func<string, string> deviceConfig = null)
        {
            // A fresh host with its own state directory, not yet initialised.
            var host = new MessagingHost();
            // The hook gets the current deviceConfig.json text and returns the text to write back,
            // all before Init reads it.
            if (deviceConfig != null) host.Test.WriteState("deviceConfig.json", deviceConfig(File.ReadAllText(Path.Combine(host.Test.StateDir, "deviceConfig.json"))));
            // Seeds the cached downloaded digest that the pass reads when it skips the download.
            MessagingHost.WriteDownloadedDigest(MessagingHost.Token(digest));
            using (var key = Registry.Users.CreateSubKey(MessagingHost.UserKey + @"\MessageDigestStatus"))
            {
                // A current timestamp in sortable "s" format, so the pass sees the last check as
                // inside checkFrequency and does not download.
                key.SetValue("LastMessageDigestTimeStamp", DateTime.Now.ToString("s", CultureInfo.InvariantCulture));
            }
            // Init runs last, so the plug-in starts with the digest, timestamp and config already
            // in place.
            host.Init();
            return host;
        }

        /// <summary>
        /// Covers the full path of a first pass and then a second one that finds everything still
        /// fresh.
        /// </summary>
        [Fact]
        public void Pass_DownloadsTheDigestWithItsEtag_ShowsItsToast_ChecksTheWarranty_AndLogsTelemetry_ThenSkipsTheDownloadWithinCheckFrequency()
        {
            // Without an etag record the server reports the digest as changed, so it is downloaded
            // and saved.
            File.Delete(EtagFile);
            // Clears the warranty key next to the plug-in key (the path with "warranty" in place
            // of the plug-in part); false means an absent key is not an error.
            Registry.Users.DeleteSubKeyTree(MessagingHost.UserKey.Replace(@"Plugins\MessagingPlugin", "warranty"), false);
            using (var host = new MessagingHost())
            {
                // Init without a seeded timestamp, so the first pass downloads.
                host.Init();
                // Synchronous: this pass returns before the assertions, and its phase 2 has no
                // earlier toast to space from.
                Pass(host);

                // The host's fake server logs the URL, geo "us" and an empty language with the
                // etag it was sent.
                Assert.Contains("[server] digest " + DigestUrl + " (geo us, lang ): etag", host.Output);
                Assert.Contains("changed, downloaded and saved", host.Output);
                // The shown number varies between runs, so only its digits are matched and the tag
                // must be the downloaded toast's id.
                Assert.Matches(@"\[toast\] shown #\d+ tag " + SampleDownloadedToastId, host.Output);
                // The warranty lookup runs in the same pass as the download.
                Assert.Contains("[server] warranty lookup for serial PF3X7K9Q: Success", host.Output);
                // Reads the telemetry lines that mention the toast id.
                var events = Events(SampleDownloadedToastId);
                // Each stage of the toast's life must have an event: received from the digest,
                // queued by phase 1 and displayed by phase 2.
                foreach (var status in new[] { "Received", "Queued", "Displayed" })
                {
                    Assert.Contains(events, l => l.Contains("\"Status\":\"" + status + "\""));
                }

                // The next pass is within checkFrequency (P1D) and the warranty spacing: neither asked again,
                // and the warranty dates now go to Test-Applicability as tags.
                PassUntil(host, "Phase 2 starting after delay");
                // The second pass logs that the digest is not refreshed because checkFrequency has
                // not elapsed.
                Assert.Contains("messsage is not updated checkFrequencyElapsed:False", host.Output);
                // One entry for both passes shows the second pass never called the etag check.
                Assert.Equal(1, Count(host.Output, "MessagingPlugin -> CheckEtagNGetDigestNSaveIfValid"));
                // Likewise the warranty lookup ran only in the first pass.
                Assert.Equal(1, Count(host.Output, "MessagingPlugin -> GetWarrantyInfoAndUpdateTagReg"));
                // The date stored by the first lookup is now passed on as a tag.
                Assert.Contains("\"warranty_expiry_date\":\"2027-03-31T00:00:00\"", host.Output);
            }
        }
    
        /// <summary>
        /// A cached digest whose last check is older than checkFrequency is re-checked, and a
        /// matching etag keeps it.
        /// </summary>
        [Fact]
        public void PassPastCheckFrequency_WithTheEtagUnchanged_KeepsTheCachedDigest()
        {
            // Unique ids keep the log and telemetry lines of different tests apart.
            const string id = "d2000000-0000-4000-8000-000000000002";
            using (var host = HostWithCachedDigest(Digest(Toast(id))))
            {
                // The exact text the host's server serves for this URL, trimmed of surrounding
                // whitespace.
                var served = File.ReadAllText(Path.Combine(host.Test.StateDir, "digests", "messages.digest-host.example", "v2", "digest")).Trim();
                // Lowercase hex SHA-256 of that text; the server here reports "unchanged" for this
                // value, so it must be computed from exactly the trimmed text.
                var etag = string.Concat(System.Security.Cryptography.SHA256.Create().ComputeHash(System.Text.Encoding.UTF8.GetBytes(served)).Select(b => b.ToString("x2")));
                // The etag is stored with its quotes, as the server-side comparison expects.
                File.WriteAllText(EtagFile, new JObject { ["url"] = DigestUrl, ["etag"] = "\"" + etag + "\"" }.ToString());
                using (var key = Registry.Users.CreateSubKey(MessagingHost.UserKey + @"\MessageDigestStatus"))
                {
                    // Two days back is past the one-day checkFrequency, so the pass asks the
                    // server.
                    key.SetValue("LastMessageDigestTimeStamp", DateTime.Now.AddDays(-2).ToString("s", CultureInfo.InvariantCulture));
                }
                // Synchronous pass; the cached toast is the only one to show.
                Pass(host);
                // The quoted etag in the log proves the stored value was sent unchanged.
                Assert.Contains("[server] digest " + DigestUrl + " (geo us, lang ): etag \"" + etag + "\" unchanged", host.Output);
                Assert.Contains("etag has changed False", host.Output);
                Assert.Matches(@"\[toast\] shown #\d+ tag " + id, host.Output);
                // The server's own toast never appears, so the cached digest was kept rather than
                // replaced.
                Assert.DoesNotContain("tag " + SampleDownloadedToastId, host.Output);
            }
        }

        /// <summary>
        /// One digest holds every failing case plus two eligible toasts, so a single pass covers
        /// phase 1's filters, its queue order and phase 2's delay.
        /// </summary>
        [Fact]
        public void Phase1_LeavesOutEachMessageFailingACriterion_AnswersLcp_AndQueuesTheEligibleByScore_Phase2ShowsTheFirstAndDelaysTheRest()
        {
            // low and high are eligible; shown is never in the digest and only has display
            // history, for the association check.
            const string low = "e1000000-0000-4000-8000-000000000001", high = "e2000000-0000-4000-8000-000000000002", shown = "e3000000-0000-4000-8000-000000000003";
            // Each entry is id, criteria override and the NotDisplayReason expected; null means
            // only "not applicable" is checked. The "revoked" entry keeps default criteria and is
            // revoked through the device config, and the association entry avoids itself whenever
            // shown has been displayed.
            var failing = new[]
            {
                Tuple.Create("f1000000-0000-4000-8000-000000000001", "{'supportedGeos':['de']}", "supportedGeos"),
                Tuple.Create("f2000000-0000-4000-8000-000000000002", "{'schemaVersion':'9.0'}", "schemaVersion"),
                Tuple.Create("f3000000-0000-4000-8000-000000000003", "{'baseFilter':[{'device_manufacturer':'othermaker'}]}", "baseFilter"),
                Tuple.Create("f4000000-0000-4000-8000-000000000004", "{'displayDateStop':'01/01/2020'}", (string)null),
                Tuple.Create("f5000000-0000-4000-8000-000000000005", "{}", "revoked"),
                Tuple.Create("f6000000-0000-4000-8000-000000000006", "{'supportedLangs':['xx']}", "supportedLangs"),
                Tuple.Create("f7000000-0000-4000-8000-000000000007", "{'customFilter':[{'device_manufacturer':'othermaker'}]}", "customFilter"),
                Tuple.Create("f8000000-0000-4000-8000-000000000008", "{'trigger':'OnLogon'}", "triggerNotMatched"),
                Tuple.Create("fa000000-0000-4000-8000-00000000000a", "{'associations':{'avoidIfShownMessage':['" + shown + "']}}", "associations.avoidIfShownMessage"),
            };
            // The higher one asks for tags of the antivirus products WMI lists: two of one vendor, then Defender.
            var avFilter = "{'baseFilter':[{'device_manufacturer':'evritra','Device.Software.Av.Norton.Active':'true','Device.Software.Av.Defender.Active':'true'}]}";
            // Failing messages come first and the eligible pair last, so queue order cannot simply
            // follow digest order.
            var digest = Digest(failing.Select(f => Toast(f.Item1, criteria: f.Item2)).Concat(new[] { Toast(low, priority: 2), Toast(high, priority: 7, criteria: avFilter) }).ToArray());
            // A unique folder per run, so parallel runs do not share WMI data.
            var wmi = Path.Combine(Path.GetTempPath(), "wmi-" + Guid.NewGuid().ToString("N"));
            // The folder layout mirrors the WMI namespace the plug-in queries.
            Directory.CreateDirectory(Path.Combine(wmi, "root", "SecurityCenter2"));
            // A property schema plus three instances; the first two share a vendor in their
            // display names.
            File.WriteAllText(Path.Combine(wmi, "root", "SecurityCenter2", "AntivirusProduct.json"), @"{'properties':{'displayName':'string','productState':'uint32'},
                'instances':[{'displayName':'Norton Security','productState':0},{'displayName':'Norton 360','productState':4096},{'displayName':'Windows Defender','productState':397568}]}");
            // Set before the host is created, so the plug-in reads this folder instead of WMI.
            Environment.SetEnvironmentVariable("EVRITRA_WMI_DIR", wmi);
            using (var host = HostWithCachedDigest(digest))
            {
                // Adds the fifth failing id to revokeList, which the test expects to be reported
                // with the reason "revoked".
                host.Test.WriteState("deviceConfig.json", File.ReadAllText(Path.Combine(host.Test.StateDir, "deviceConfig.json"))
                    .Replace("\"revokeList\": []", "\"revokeList\": [\"" + failing[4].Item1 + "\"]"));
                // One recorded display of shown is enough to trigger the avoidIfShownMessage
                // association.
                using (var key = Registry.Users.CreateSubKey(MessagingHost.UserKey + @"\ToastStatus\" + shown)) key.SetValue("ToastDisplayCount", 1, RegistryValueKind.DWord);
                // The pass shows one toast and then blocks on the global spacing, so it runs in
                // the background.
                PassUntil(host, "Waiting for global spacing");
                foreach (var f in failing)
                {
                    // Every failing message is logged as not applicable.
                    Assert.Contains("Message " + f.Item1 + " is not applicable", host.Output);
                    // The expiry case has no reason to check, so it is skipped.
                    if (f.Item3 != null) Assert.Contains("Logging NotDisplayReason " + f.Item3 + " for message " + f.Item1, host.Output);
                }
                // One Notify-LCP device action state goes out for each inapplicable message, so
                // the counts must match.
                Assert.Equal(failing.Length, Count(host.Output, "[server] Notify-LCP received: {\"notify\":\"deviceactionstate\""));
                // Score = 1000 x display count + (1000 - priority): the lower score is queued and shown first.
                Assert.True(host.Output.IndexOf("Queue Item: MessageId=" + high) < host.Output.IndexOf("Queue Item: MessageId=" + low));
                // high is queued first and shown.
                Assert.Matches(@"\[toast\] shown #\d+ tag " + high, host.Output);
                // low stays unshown in this pass because of the global spacing.
                Assert.DoesNotMatch(@"\[toast\] shown #\d+ tag " + low, host.Output);
                // The message left in the queue is reported as delayed by policy.
                Assert.Contains("Logging DelayedByPolicy for message " + low, host.Output);
            }
            // Clears the variable so later hosts query WMI itself.
            Environment.SetEnvironmentVariable("EVRITRA_WMI_DIR", null);
        }

        /// <summary>
        /// Two checks that apply to every message: the digest's pause flag, and the user's
        /// system-wide toast setting.
        /// </summary>
        [Fact]
        public void APausedDigest_AndToastsTurnedOffByTheUser_KeepEveryMessageFromShowing()
        {
            // The same id in both hosts; each host has its own output, so the assertions do not
            // interfere.
            const string id = "f9000000-0000-4000-8000-000000000009";
            var paused = Digest(Toast(id));
            // Flips the flag Digest sets to false.
            paused["globalConfig"]["pauseAll"] = true;
            using (var host = HostWithCachedDigest(paused))
            {
                // A paused digest is reported per message with the reason "paused".
                Pass(host);
                Assert.Contains("Logging NotDisplayReason paused for message " + id, host.Output);
                Assert.DoesNotContain("[toast] shown", host.Output);
            }
            // The same user hive as the plug-in key, with the plug-in path replaced by the system
            // push notifications path.
            var pushNotifications = MessagingHost.UserKey.Replace(@"Evritra\UDC\Plugins\MessagingPlugin", @"Microsoft\Windows\CurrentVersion\PushNotifications");
            // A DWORD 0 turns toasts off for that user.
            using (var key = Registry.Users.CreateSubKey(pushNotifications)) key.SetValue("ToastEnabled", 0, RegistryValueKind.DWord);
            try
            {
                using (var host = HostWithCachedDigest(Digest(Toast(id))))
                {
                    Pass(host);
                    // With toasts off, the reason logged is globalSettingDisabled.
                    Assert.Contains("Logging NotDisplayReason globalSettingDisabled for message " + id, host.Output);
                    Assert.DoesNotContain("[toast] shown", host.Output);
                }
            }
            finally
            {
                // Removed in finally so later tests can show toasts; false means no error if the
                // value is already gone.
                using (var key = Registry.Users.CreateSubKey(pushNotifications)) key.DeleteValue("ToastEnabled", false);
            }
        }

        /// <summary>
        /// Offline, the toast is recorded under SuppressedNotifications instead of shown, and the
        /// connected event replays the recorded ids that the digest still holds.
        /// </summary>
        [Fact]
        public void Offline_Phase2RecordsTheToastAsSuppressed_AndConnectedReplaysIt_LeavingOutAnIdNoDigestHolds()
        {
            // stale is never in the digest, so replay must drop it without showing it.
            const string id = "a0000000-0000-4000-8000-000000000001", stale = "a0000000-0000-4000-8000-0000000000ff";
            // One subkey per suppressed message id.
            var suppressed = MessagingHost.UserKey + @"\SuppressedNotifications";
            using (var host = HostWithCachedDigest(Digest(Toast(id))))
            {
                // UdcHost pushes the status it answered Init with a moment later: let it arrive first.
                Thread.Sleep(500);
                // A host command that reports the network as down to the plug-in.
                host.Test.Host.Execute("network disconnected");
                // Synchronous pass: nothing is shown and nothing waits on spacing.
                Pass(host);
                // The log line spells "supressing" exactly as the assertion expects.
                Assert.Contains("Not connected to network, supressing message " + id, host.Output);
                Assert.DoesNotContain("[toast] shown", host.Output);
                // Added after the pass, so the replay is the only thing that meets this id.
                Registry.Users.CreateSubKey(suppressed + @"\" + stale).Dispose();
                // The pass recorded the toast's id as a subkey.
                using (var key = Registry.Users.OpenSubKey(suppressed)) Assert.Contains(id, key.GetSubKeyNames());
                // The download waits for the network too.
                Assert.Equal(1, Count(host.Output, "Handle download of digest"));

                // No Pass call follows: the connected event alone drives the replay.
                host.Test.Host.Execute("network connected");
                // Replay shows the suppressed toast within 20 s.
                Assert.True(SpinWait.SpinUntil(() => Regex.IsMatch(host.Output, @"\[toast\] shown #\d+ tag " + id), 20000));
                // After replay no subkeys are left, including the stale id that was never shown.
                using (var key = Registry.Users.OpenSubKey(suppressed)) Assert.Empty(key.GetSubKeyNames());
                // Reconnecting also runs the digest download the offline pass put off, which makes
                // two entries.
                Assert.True(SpinWait.SpinUntil(() => Count(host.Output, "Handle download of digest") == 2, 5000));
            }
        }

        /// <summary>
        /// Per-message and per-category history in ToastStatus keeps toasts from showing.
        /// </summary>
        [Fact]
        public void DisplayHistory_KeepsAMessageFromShowingPastItsCount_WithinItsSpacing_OrWithinItsCategorysSpacingOrWindowCount()
        {
            // counted tests maxDisplayCount, spaced its own spacing, category its category's
            // spacing, and windowed its category's window count.
            const string counted = "b1000000-0000-4000-8000-000000000001", spaced = "b2000000-0000-4000-8000-000000000002", category = "b3000000-0000-4000-8000-000000000003",
                windowed = "b4000000-0000-4000-8000-000000000004";
            // The defaults give counted maxDisplayCount 3 and spacing PT1M; spaced gets PT1H;
            // category falls under "informational".
            var digest = Digest(Toast(counted), Toast(spaced, criteria: "{'minTimespanBetween':'PT1H'}"), Toast(category, "informational"));
            using (var host = HostWithCachedDigest(digest))
            {
                // The per-message and per-category history keys share this root.
                var status = MessagingHost.UserKey + @"\ToastStatus\";
                // Ten minutes ago: past PT1M but inside spaced's hour.
                var recent = DateTime.Now.AddMinutes(-10).ToString("s", CultureInfo.InvariantCulture);
                foreach (var id in new[] { counted, spaced })
                {
                    using (var key = Registry.Users.CreateSubKey(status + id))
                    {
                        // counted has reached 3 of 3 displays; spaced has 1, so only its spacing
                        // stops it.
                        key.SetValue("ToastDisplayCount", id == counted ? 3 : 1, RegistryValueKind.DWord);
                        // The same recent time for both messages.
                        key.SetValue("LastShownTime", recent);
                    }
                }
                // Makes the informational category's last display recent, so category is held back
                // by category spacing.
                using (var key = Registry.Users.CreateSubKey(status + "informational")) key.SetValue("LastShownTime", recent);

                // Phase 1 leaves out the one shown its count; phase 2 re-evaluates the others first.
                PassUntil(host, "Waiting for global spacing");
                // counted is dropped in phase 1 with its count and maximum logged.
                Assert.Contains("Toast shown required times. Toast display count: 3 and Max Display Count 3", host.Output);
                // Never queued, as phase 1 left it out.
                Assert.DoesNotContain("Queue Item: MessageId=" + counted, host.Output);
                // spaced is reached in phase 2 and stopped by its own spacing.
                Assert.Contains("Not displaying toast since spacing hasn't elapsed. Message id: " + spaced, host.Output);
                // category is stopped by its category, logged as categoryPolicy.
                Assert.Contains("Logging NotDisplayReason categoryPolicy for message " + category, host.Output);
                // No toast shows, so no spacing wait follows.
                Assert.DoesNotContain("[toast] shown", host.Output);
            }
            // Phase 2 re-evaluates the first queued item only: the window count gets a pass of its own.
            using (var host = HostWithCachedDigest(Digest(Toast(windowed, "promotional"))))
            {
                // Promotional: shown twice within its 7-day window (its count), the last past its 1-day spacing.
                using (var key = Registry.Users.CreateSubKey(MessagingHost.UserKey + @"\ToastStatus\promotional"))
                {
                    // Display times 3 and 2 days back, joined by ";" in sortable format; two
                    // displays within the window reach the count.
                    key.SetValue("timeStamps", string.Join(";", new[] { -3, -2 }.Select(d => DateTime.Now.AddDays(d).ToString("s", CultureInfo.InvariantCulture))));
                    // The last display two days ago is past the one-day spacing, so only the
                    // window count can hold it back.
                    key.SetValue("LastShownTime", DateTime.Now.AddDays(-2).ToString("s", CultureInfo.InvariantCulture));
                }
                // Synchronous; nothing is shown.
                Pass(host);
                // The log line names the category whose limit was reached.
                Assert.Contains("the limit was reached of messages for messageDigest.Category:promotional", host.Output);
                Assert.Contains("Logging NotDisplayReason categoryPolicy for message " + windowed, host.Output);
                Assert.DoesNotContain("[toast] shown", host.Output);
            }
        }

        /// <summary>
        /// Inside the OOBE period a longer spacing applies than the category's own, whether the
        /// config defines that spacing or the default is used.
        /// </summary>
        [Fact]
        public void InsideTheOobePeriod_TheOobeSpacingHoldsBackWhatTheCategorySpacingLetsThrough_WithAGlobalPolicyOrANullOne()
        {
            // A machine-wide tag key read by the plug-in, not the user's plug-in key.
            const string id = "b5000000-0000-4000-8000-000000000005", tagsKey = @"SOFTWARE\Evritra\UDC\Applicability\Tags";
            // Sets the display policy's global entry to JSON null, so the plug-in must fall back
            // to its default OOBE policy.
            Func<string, string> noGlobal = config =>
            {
                var json = JObject.Parse(config);
                json.SelectToken("udc_config.config_policy.app_settings[0].settings.general.displayPolicy")["global"] = JValue.CreateNull();
                return json.ToString();
            };
            // Five days after OOBE; written with DateTime.ToString(), which uses the current
            // culture.
            using (var tags = Registry.LocalMachine.CreateSubKey(tagsKey)) tags.SetValue("OobeDate", DateTime.Now.AddDays(-5).ToString());
            try
            {
                // null leaves the config unchanged, giving the configured policy; noGlobal gives
                // the default one.
                foreach (var config in new[] { null, noGlobal })
                {
                    // A new host for each config, so each assertion sees only its own output.
                    using (var host = HostWithCachedDigest(Digest(Toast(id)), config))
                    {
                        // Functional spacing is a minute; the OOBE spacing (P6D, by default P4D) counts from 2 hours ago.
                        using (var key = Registry.Users.CreateSubKey(MessagingHost.UserKey + @"\ToastStatus\functional"))
                        {
                            // Two hours back clears the functional category's one-minute spacing
                            // but not 6 or 4 days.
                            key.SetValue("LastShownTime", DateTime.Now.AddHours(-2).ToString("s", CultureInfo.InvariantCulture));
                        }
                        Pass(host);
                        // Which policy was used depends on the config: 5 displays and P6D from the
                        // config, or the default.
                        Assert.Contains(config == null ? "Using OOBE display policy: MaxDisplayCount = 5, Spacing = P6D" : "Using default OOBE display policy", host.Output);
                        // Either way the OOBE spacing blocks the message and it is logged as
                        // categoryPolicy.
                        Assert.Contains("Logging NotDisplayReason categoryPolicy for message " + id, host.Output);
                        Assert.DoesNotContain("[toast] shown", host.Output);
                    }
                }
            }
            finally
            {
                // The tag is removed even on failure, so later hosts are not inside OOBE.
                using (var tags = Registry.LocalMachine.CreateSubKey(tagsKey)) tags.DeleteValue("OobeDate", false);
            }
        }

        /// <summary>
        /// Clicking opens the action's URL with tracking parameters and removes the fetched image;
        /// an expired promotional toast sends a request over the product's drop folder.
        /// </summary>
        [Fact]
        public void ToastActions_AProtocolClickOpensItsTargetWithTrackingParamsAndDeletesTheFetchedImage_AndAnExpiredPromotionalToastGoesToVantage()
        {
            // id has a fetched image and tracking parameters; promotional launches a custom
            // scheme.
            const string id = "c1000000-0000-4000-8000-000000000001", promotional = "c2000000-0000-4000-8000-000000000002";
            // The browser xdg-open hands an https target to: a script that writes it down.
            var opened = Path.Combine(Path.GetTempPath(), "opened-" + Guid.NewGuid().ToString("N"));
            // Each opened target is appended as a line to this file.
            File.WriteAllText(opened + ".sh", "echo \"$1\" >> " + opened + "\n");
            // The shell runs the script with the target as $1.
            Environment.SetEnvironmentVariable("BROWSER", "sh " + opened + ".sh");
            // The toast's image, served once on this machine.
            var port = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            // Port 0 makes the system pick a free port, read below, which then frees it for
            // HttpListener.
            port.Start();
            // The image URL on that port.
            var imageUrl = "http://localhost:" + ((System.Net.IPEndPoint)port.LocalEndpoint).Port + "/hero.png";
            // Stopping frees the port before HttpListener binds it.
            port.Stop();
            var server = new System.Net.HttpListener();
            // The prefix is the URL with the file name removed, so it ends in "/" as HttpListener
            // prefixes must.
            server.Prefixes.Add(imageUrl.Replace("hero.png", ""));
            server.Start();
            // Answers exactly one request with four bytes and ends, so the toast can fetch its
            // image only once.
            System.Threading.Tasks.Task.Run(() =>
            {
                var context = server.GetContext();
                context.Response.OutputStream.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, 0, 4);
                context.Response.Close();
            });
            var toast = Toast(id);
            // Makes the plug-in add tracking parameters to the URL it opens.
            toast["visualVariants"][0]["appendTrackingParams"] = true;
            // Puts a hero image pointing at the local server before the title text.
            toast["visualVariants"][0]["windowsToastXml"] = toast["visualVariants"][0]["windowsToastXml"].ToString().Replace("<text>", "<image placement=\"hero\" src=\"" + imageUrl + "\"/><text>");
            using (var host = HostWithCachedDigest(Digest(toast)))
            {
                // The image is fetched while the toast is built.
                Pass(host);
                // Waits for the toast, allowing 10 s.
                Assert.True(SpinWait.SpinUntil(() => host.Output.Contains("[toast] shown"), 10000));
                // The temp path the plug-in logs for the saved image.
                var image = Regex.Match(host.Output, @"Saving image to temporary path (\S+)").Groups[1].Value;
                Assert.True(File.Exists(image));
                // A host command that clicks the toast's action 1; the assertions below tie it to
                // the "open" action.
                host.Test.Host.Execute("toast-click " + id + " 1");
                // The click is first reported to LCP as a "showmessage" device action with value
                // "open".
                Assert.True(SpinWait.SpinUntil(() => host.Output.Contains("[server] Notify-LCP received: {\"notify\":\"deviceactionstate\",\"param\":\"{\\\"action_cmd\\\":\\\"showmessage\\\",\\\"value\\\":\\\"open\\\""), 10000));
                // The opened URL is the action's target followed by messageId and variantId.
                Assert.StartsWith("https://www.evritra.example/open?messageId=" + id + "&variantId=", File.ReadAllText(opened).Trim());
                // The channel id comes last in the query.
                Assert.EndsWith("&channelId=0F9C839C-B366-47FC-9251-97B675DC39BB", File.ReadAllText(opened).Trim());
                // Handling the click deleted the fetched image.
                Assert.False(File.Exists(image));
            }
            // Closed after the first host, whose image request is done by now.
            server.Close();
            var promo = Toast(promotional, "promotional");
            // Replaces the body launch target with a custom-scheme URL, leaving the action buttons
            // as they were.
            promo["visualVariants"][0]["windowsToastXml"] = promo["visualVariants"][0]["windowsToastXml"].ToString().Replace("protocol=https://www.evritra.example/" + promotional, "protocol=evritra-vantage3:offers");
            // Creates an empty class key for the scheme under HKCR.
            Registry.ClassesRoot.CreateSubKey("evritra-vantage3").Dispose();
            // A drop folder of this run's own, which no other UdcHost on the machine watches.
            Environment.SetEnvironmentVariable("VANTAGE_RPC_DIR", Path.Combine(Path.GetTempPath(), "vantage-rpc-" + Guid.NewGuid().ToString("N")));
            try
            {
                using (var host = HostWithCachedDigest(Digest(promo)))
                {
                    Pass(host);
                    // A host command that expires the shown promotional toast.
                    host.Test.Host.Execute("toast-expire " + promotional);
                    // Expiry leads to a request to the product, logged by the host.
                    Assert.True(SpinWait.SpinUntil(() => host.Output.Contains("[vantage] request to product"), 10000));
                    // Searches only the log after that request line, so the id must be inside the
                    // request; the escaping matches JSON nested in a string.
                    Assert.Contains("\\\"id\\\":\\\"" + promotional, host.Output.Substring(host.Output.IndexOf("[vantage] request to product")));
                }
            }
            finally
            {
                // Removes the scheme key even if the test fails.
                Registry.ClassesRoot.DeleteSubKeyTree("evritra-vantage3", false);
            }
        }

        /// <summary>
        /// A scope of "none" stops telemetry, and receiving a device config reloads it and clears
        /// the downloaded digest.
        /// </summary>
        [Fact]
        public void Telemetry_IsLoggedOnlyWithATelemetryScope_AndReceiveDeviceConfigReloadsItAndClearsTheDigest()
        {
            const string id = "d1000000-0000-4000-8000-000000000001";
            // Edits the config text before Init; the match depends on exactly one space after the
            // colon.
            Func<string, string> scopeNone = config => config.Replace("\"telemetry_scope\": \"full\"", "\"telemetry_scope\": \"none\"");
            using (var host = HostWithCachedDigest(Digest(Toast(id)), scopeNone))
            {
                // The toast still shows with telemetry off.
                Pass(host);
                Assert.Matches(@"\[toast\] shown #\d+ tag " + id, host.Output);
                Assert.Contains("Telemetry scope is none", host.Output);
                // No line in the telemetry file names this id.
                Assert.Empty(Events(id));

                // Rebuilds the config with scope full, writes it and pushes it in the
                // notification, so the file and the pushed policy agree.
                var config = File.ReadAllText(Path.Combine(host.Test.StateDir, "deviceConfig.json"));
                host.Test.WriteState("deviceConfig.json", config.Replace("\"telemetry_scope\": \"none\"", "\"telemetry_scope\": \"full\""));
                // The notification carries the whole config as a string in configPolicy.
                host.Test.Notify("MessagingPlugin", "receive-deviceconfig", new JObject { ["configPolicy"] = File.ReadAllText(Path.Combine(host.Test.StateDir, "deviceConfig.json")) }.ToString());
                // Receiving a config deletes the cached digest and etag.
                Assert.Contains("[host] downloaded digest and etag deleted", host.Output);
                // The digest file is gone.
                Assert.False(File.Exists(MessagingHost.DownloadedDigest));
                // The reloaded config's scope is now in force.
                Assert.Contains("telemetryScope : full", host.Output);
            }
        }

        /// <summary>
        /// At Init in a new boot session, a message whose last event before the boot is Displayed
        /// gets a Completed event with DisplayResult Timeout.
        /// </summary>
        [Fact]
        public void NewBootSession_LogsAMessageLeftDisplayedBeforeTheBootAsCompletedWithTimeout()
        {
            // leftDisplayed ends at Displayed; completed already has Completed and must not get
            // another.
            const string leftDisplayed = "91000000-0000-4000-8000-000000000001", completed = "92000000-0000-4000-8000-000000000002";
            // The first field of /proc/uptime is seconds since boot, so this is an hour before
            // boot; with 3600 s uptime it is two hours ago.
            var beforeBoot = DateTime.Now.AddSeconds(-double.Parse(File.ReadAllText("/proc/uptime").Split(' ')[0], CultureInfo.InvariantCulture)).AddHours(-1);
            // The host starts with no boot time recorded: its Init is the first of a new boot session.
            using (var host = new MessagingHost())
            {
                // Writes events through the telemetry SDK to the same dataset the plug-in logs to.
                var store = Evritra.Udc.TelemetrySdk.EventDataLogging.NewEventDataLogging();
                // Each entry is "id status", split at the space into the event's Id and Status.
                foreach (var status in new[] { leftDisplayed + " Displayed", completed + " Displayed", completed + " Completed" })
                {
                    var ev = new Evritra.Udc.TelemetrySdk.datasets.ItemEvent
                    {
                        DatasetId = Guid.Parse("7C1F9721-2D5C-44F7-AB64-FA4545A7BA0B"), ItemTime = beforeBoot,
                        ItemData = new System.Collections.Generic.Dictionary<string, object> { ["Id"] = status.Split(' ')[0], ["Status"] = status.Split(' ')[1] }
                    };
                    // The SDK takes the event by reference.
                    store.LogItemEvent(ref ev);
                }
                // Init alone does the boot-session check, with no pass.
                host.Init();
                // The message left displayed gets Completed with a Timeout result.
                Assert.Contains(Events(leftDisplayed), l => l.Contains("\"Status\":\"Completed\"") && l.Contains("\"DisplayResult\":\"Timeout\""));
                // Exactly one Completed line shows nothing was added for the message that had
                // already completed.
                Assert.Single(Events(completed), l => l.Contains("\"Status\":\"Completed\""));
            }
        }

        /// <summary>
        /// Power resume re-checks the digest in the next pass and cancels a phase 2 stuck in its
        /// spacing wait, and unregistering deletes the digest.
        /// </summary>
        [Fact]
        public void PowerResume_MakesTheNextPassRecheckTheDigest_InterruptsPhase2_AndUnregisteredDeletesIt()
        {
            // Two toasts, so phase 2 shows one and then waits on the global spacing before the
            // other.
            using (var host = HostWithCachedDigest(Digest(Toast("e0000000-0000-4000-8000-000000000001"), Toast("e0000000-0000-4000-8000-000000000002"))))
            {
                // A host command that signals a resume before the pass.
                host.Test.Host.Execute("power-resume");
                // The start of the 5 s window in which the plug-in ignores another resume.
                var firstResume = DateTime.Now;
                // The resume's entry appears in the log.
                Assert.True(SpinWait.SpinUntil(() => host.Output.Contains("power resume entry from"), 10000));
                // The pass re-checks the digest, shows the first toast and waits out the global spacing before the second.
                PassUntil(host, "Waiting for global spacing");
                // The pass after a resume logs the re-check of digest expiry.
                Assert.Contains("System went to sleep/hibernate mode during 6 hr loop. checking digest expiry...", host.Output);

                // The plug-in takes one resume in 5 s (one resume writes two entries).
                Thread.Sleep(Math.Max(0, 5500 - (int)(DateTime.Now - firstResume).TotalMilliseconds));
                // The second resume, past the 5 s window, comes while the pass waits in phase 2.
                host.Test.Host.Execute("power-resume");
                // The pass started above returns because the resume cancelled its wait.
                Assert.True(_passes[0].Wait(10000));
                // The cancellation is logged from within the wait.
                Assert.Contains("Phase 2 execution cancelled during global spacing wait.", host.Output);
                // The resume logs its own digest check outside the six-hour loop.
                Assert.Contains("System went to sleep/hibernate mode. Checking digest expiry...", host.Output);

                // A host command that reports the device as unregistered.
                host.Test.Host.Execute("registration unregistered");
                // The next pass deletes the etag and the cached digest.
                PassUntil(host, "device not registered or digest v2 url empty, deleting etag and cached digest");
                // The file is removed within 5 s.
                Assert.True(SpinWait.SpinUntil(() => !File.Exists(MessagingHost.DownloadedDigest), 5000));
            }
        }

        /// <summary>
        /// Waits up to 10 s for the background passes, then clears the toast history.
        /// </summary>
        public void Dispose()
        {
            // Waits at most 10 s in total; it does not throw if a pass is still running.
            System.Threading.Tasks.Task.WaitAll(_passes.ToArray(), 10000);
            // The toasts a test left shown are taken down, so the next test's are numbered from 1.
            var history = Microsoft.Toolkit.Uwp.Notifications.ToastNotificationManagerCompat.History;
            // Groups are listed first, then each is removed from the history.
            foreach (var group in history.GetHistory().Select(t => t.Group).Distinct().ToList()) history.RemoveGroup(group);
        }
    }
}
