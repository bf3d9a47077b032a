using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Evritra.MessagingPlugin.Tests
{
    public class MessagingPluginTests
    {
        [Fact]
        public void ShowMessage_SentBeforeInitCompletes_WaitsAndIsServedAfterIt()
        {
            using (var host = new MessagingHost())
            {
                MessagingHost.WriteDownloadedDigest(MessagingHost.Token(MessagingHost.PopupDigest()));
                var reply = Task.Run(() => host.ShowMessage(MessagingHost.PopupId));
                Assert.True(SpinWait.SpinUntil(() => host.Output.Contains("Queued show message request"), 5000));
                Assert.False(reply.IsCompleted);

                // Init on a thread with no SynchronizationContext, as UdcHost's console thread.
                Task.Run(() => host.Test.Host.InitAll()).Wait();

                Assert.True(reply.Wait(15000));
                // The popup of the downloaded digest was shown and expired.
                Assert.Equal("{\"userAction\": \"buttonIdNone\"}", reply.Result);
                Assert.Contains("Processing 1 queued requests", host.Output);
            }
        }

        [Fact]
        public void Init_ReadsTheDownloadedDigest_AndLeavesOutAMalformedToken()
        {
            using (var host = new MessagingHost())
            {
                MessagingHost.WriteDownloadedDigest("not.a-token");
                host.Test.Host.InitAll();
                Assert.Contains("Exception occured getting the digest", host.Output);
                Assert.Contains("SmartMessagingRewrite components initialized successfully", host.Output);
                Assert.Equal("{\"userAction\": \"error\"}", host.ShowMessage(MessagingHost.PopupId));
            }
        }

        [Fact]
        public void Stop_SetsPendingLcpValuesAndReleasesTheDatabase()
        {
            using (var host = new MessagingHost())
            {
                host.Test.Host.InitAll();
                host.Test.Host.StopAll();
                Assert.Contains("SetAllValue completed", host.Output);
                Assert.Contains("MessageDataProvider disposed successfully", host.Output);
            }
        }
    }
}
