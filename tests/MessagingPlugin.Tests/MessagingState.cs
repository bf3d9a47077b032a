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
    /// A UdcHost with the messaging plug-in loaded, over the sample state, and the machine folders
    /// the plug-in reads (the plug-in repository and the downloaded digest) emptied first.
    /// </summary>
    public sealed class MessagingHost : IDisposable
    {
        public const string PopupId = "aaaaaaaa-0000-4000-8000-000000000001";
        private static readonly string CommonData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        public static readonly string Repository = Path.Combine(CommonData, "Evritra", "Udc", "plugin-repository");
        public static readonly string DownloadedDigest = Path.Combine(CommonData, "Evritra", "Udc", "plugin-data",
            global::Evritra.MessagingPlugin.MessagingPlugin.MessagePluginGuid, "digestv2.json.signed");

        public TestHost Test { get; }

        public MessagingHost()
        {
            if (Directory.Exists(Repository)) Directory.Delete(Repository, true);
            File.Delete(DownloadedDigest);
            Test = new TestHost(typeof(global::Evritra.MessagingPlugin.MessagingPlugin));
        }

        public string Output => Test.Output;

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
            if (Directory.Exists(Repository)) Directory.Delete(Repository, true);
            File.Delete(DownloadedDigest);
        }
    }
}
