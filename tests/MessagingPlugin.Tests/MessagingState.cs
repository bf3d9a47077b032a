using System;
using System.IO;
using System.Text;
using Evritra.Tests;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Evritra.MessagingPlugin.Tests
{
    /// <summary>
    /// A UdcHost with the messaging plug-in loaded, over the sample state; UdcHost installs the
    /// sample plug-in repository (other test runs' hosts too, so it is left in place), and the
    /// folders and the downloaded digest a test adds are removed.
    /// </summary>
    public sealed class MessagingHost : IDisposable
    {
        public const string PopupId = "aaaaaaaa-0000-4000-8000-000000000001";
        /// <summary>The sample repository's plug-in folder and its popup message (state/plugin-repository).</summary>
        public const string SamplePlugin = "7e5d0b93-4c1a-4f2b-8e6d-3a9c1b2d4e5f";
        public const string SamplePopupId = "8d2b6f47-1e3c-4a5d-b6e7-9f0a1b2c3d02";
        public const string SampleToastId = "3c9a5e21-7b44-4e0a-9d61-2f8c0b7a1e01";
        private static readonly string CommonData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        public static readonly string Repository = Path.Combine(CommonData, "Evritra", "Udc", "plugin-repository");
        public static readonly string DownloadedDigest = Path.Combine(CommonData, "Evritra", "Udc", "plugin-data",
            global::Evritra.MessagingPlugin.MessagingPlugin.MessagePluginGuid, "digestv2.json.signed");

        public TestHost Test { get; }

        public const string TestPlugin = "messaging-tests-plugin";

        /// <summary>The plug-in's per-user key (display history, suppressed toasts, boot time).</summary>
        public static readonly string UserKey = global::PluginUtilities.UserIdentity.GetSid(System.Security.Principal.WindowsIdentity.GetCurrent())
            + @"\SOFTWARE\Evritra\UDC\Plugins\MessagingPlugin";

        public MessagingHost()
        {
            RemoveTestFiles();
            // The registry outlives a test run: start with no display history (retried, as the
            // previous test's plug-in may still be writing there). Mono writes a key's values a few
            // seconds after they change: flushed first, they are not written back.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    using (var key = Microsoft.Win32.Registry.Users.OpenSubKey(UserKey)) Flush(key);
                    Microsoft.Win32.Registry.Users.DeleteSubKeyTree(UserKey, false);
                    break;
                }
                catch (Exception ex) when ((ex is IOException || ex is InvalidOperationException) && attempt < 20) { System.Threading.Thread.Sleep(100); }
            }
            Test = new TestHost(typeof(global::Evritra.MessagingPlugin.MessagingPlugin));
        }

        public string Output => Test.Output;

        /// <summary>Init as UdcHost calls it: on a thread with no SynchronizationContext.</summary>
        public void Init() => System.Threading.Tasks.Task.Run(() => Test.Host.InitAll()).Wait();

        public string ShowMessage(string messageId) =>
            Test.Notify("MessagingPlugin", "showmessage", new JObject { ["message_id"] = messageId, ["requestId"] = "req-1" }.ToString());

        /// <summary>A digest of one popup message that expires after a second.</summary>
        public static JObject PopupDigest(string messageId = PopupId) => JObject.Parse(@"{'count':1,'messages':[{
            'id':'" + messageId + @"','name':'popup','category':'informational',
            'criteria':{'schemaVersion':'2.0','supportedGeos':['*'],'supportedLangs':['*'],'baseFilter':[{'os':'windows'}]},
            'visualVariants':[{'id':'bbbbbbbb-0000-4000-8000-000000000001','targetRangeMin':0,'targetRangeMax':100,'type':'popup',
              'expiration':'PT1S','title':'Title','text':'Text','button1Text':'OK','button1Action':'ok','button2Text':'Later','button2Action':'later'}]}]}");

        /// <summary>An unsigned JWT (the stand-in's Verify-Signature is not asked for these).</summary>
        public static string Token(JObject payload) =>
            Base64Url("{\"alg\":\"RS256\",\"typ\":\"JWT\"}") + "." + Base64Url(payload.ToString()) + ".c2ln";

        /// <summary>
        /// The sample plug-in's signed digest with one message id changed and the signature kept,
        /// so the signature no longer matches.
        /// </summary>
        public static string TamperedSampleToken(string oldId, string newId)
        {
            var parts = File.ReadAllText(Path.Combine(Repository, SamplePlugin, "messages.json.signed")).Trim().Split('.');
            var payload = Encoding.UTF8.GetString(Convert.FromBase64String(Pad(parts[1].Replace('-', '+').Replace('_', '/'))));
            return parts[0] + "." + Base64Url(payload.Replace(oldId, newId)) + "." + parts[2];
        }

        /// <summary>A second plug-in folder of the repository, holding the token.</summary>
        public static void WriteRepositoryDigest(string token)
        {
            Directory.CreateDirectory(Path.Combine(Repository, TestPlugin));
            File.WriteAllText(Path.Combine(Repository, TestPlugin, "messages.json.signed"), token);
        }

        private static void RemoveTestFiles()
        {
            if (Directory.Exists(Path.Combine(Repository, TestPlugin))) Directory.Delete(Path.Combine(Repository, TestPlugin), true);
            File.Delete(DownloadedDigest);
            // The display queue a pass left behind.
            File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evritra", "UDC", "plugin-data",
                global::Evritra.MessagingPlugin.MessagingPlugin.MessagePluginGuid, "messagedata.db"));
        }

        private static void Flush(Microsoft.Win32.RegistryKey key)
        {
            if (key == null) return;
            key.Flush();
            foreach (var name in key.GetSubKeyNames())
            {
                using (var subKey = key.OpenSubKey(name)) Flush(subKey);
            }
        }

        private static string Pad(string base64) => base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=');

        public static void WriteDownloadedDigest(string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(DownloadedDigest));
            File.WriteAllText(DownloadedDigest, text);
        }

        private static string Base64Url(string text) =>
            Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        public void Dispose()
        {
            Test.Dispose();
            RemoveTestFiles();
        }
    }
}
