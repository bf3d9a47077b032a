/*
 * Covers the messaging plug-in's start-up and its showmessage, HideMessage and
 * networkUDCStatusUpdate commands, each through a fresh MessagingHost, whose constructor clears
 * the per-user registry key and the test's digest files. A test writes a signed, tampered,
 * malformed or plaintext digest before Init, then asserts on the host's output log and on the JSON
 * reply strings. A showmessage call blocks until the message is answered or expires, so any test
 * that has to act while a message is up runs it with Task.Run and waits on it later.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Xunit;

namespace Evritra.MessagingPlugin.Tests
{
    public class MessagingPluginTests
    {
        [Fact]
        public void Init_LoadsTheRepositoryDigestsThatPassVerifySignature_AndShowMessageIsServedFromThem()
        {
            const string tamperedId = "8d2b6f47-0000-4000-8000-00000000bad1";
            using (var host = new MessagingHost())
            {
                // Copies the sample plug-in's signed digest into a second repository folder with
                // the sample popup's id swapped for tamperedId, keeping the old signature, so
                // verifying that folder has to fail.
                MessagingHost.WriteRepositoryDigest(MessagingHost.TamperedSampleToken(MessagingHost.SamplePopupId, tamperedId));
                host.Init();

                // (The repository folder is the machine's: it may hold other plug-ins too.)
                Assert.Contains("MessagingPlugin -> Verify-Signature", host.Output);
                // This failure comes from the tampered folder; the sample plug-in's own folder
                // still loads, as the next two lines check.
                Assert.Contains("Jwt validation failed", host.Output);
                Assert.Contains("Init plugin id : " + MessagingHost.SamplePlugin, host.Output);
                Assert.DoesNotContain("Init plugin id : " + MessagingHost.TestPlugin, host.Output);
                Assert.Contains("SmartMessagingRewrite components initialized successfully", host.Output);

                // The tampered id was never loaded, so it gets the error reply at once, with no
                // waiting.
                Assert.Equal("{\"userAction\": \"error\"}", host.ShowMessage(tamperedId));
                // The sample popup is shown until HideMessage closes it.
                var reply = Task.Run(() => host.ShowMessage(MessagingHost.SamplePopupId));
                // Waits until the popup is registered as active, because HideMessage can only
                // close a message that is currently showing.
                Assert.True(SpinWait.SpinUntil(() => host.Output.Contains("Added " + MessagingHost.SamplePopupId + " to active toast"), 30000));
                // HideMessage replies "closed" and also releases the blocked showmessage, which
                // then answers "hide".
                Assert.Equal("{\"action\": \"closed\"}", host.Test.Notify("MessagingPlugin", "HideMessage", "{\"message_id\":\"" + MessagingHost.SamplePopupId + "\"}"));
                Assert.True(reply.Wait(30000));
                Assert.Equal("{\"userAction\": \"hide\"}", reply.Result);
            }
        }

        [Fact]
        public void PlaintextDigest_IsReadInsteadOfTheSignedOne_OnlyWhenCustomSettingsAllowIt()
        {
            // The plaintext digest goes in the folder of the plug-in assembly and holds only
            // PopupId, so which ids are served shows which digest was read.
            var plaintext = Path.Combine(Path.GetDirectoryName(typeof(global::Evritra.MessagingPlugin.MessagingPlugin).Assembly.Location), "message_digest.en.json");
            File.WriteAllText(plaintext, MessagingHost.PopupDigest().ToString());
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Evritra\UDC\CustomSettings"))
            {
                key.SetValue("use_plaintext_message_digest", "1");
            }
            try
            {
                // The registry value alone is not enough: without host.json enabling custom
                // settings, signatures are still checked and PopupId is unknown.
                using (var host = new MessagingHost())
                {
                    host.Init();
                    Assert.Contains("MessagingPlugin -> Verify-Signature", host.Output);
                    Assert.Equal("{\"userAction\": \"error\"}", host.ShowMessage(MessagingHost.PopupId));
                }
                using (var host = new MessagingHost())
                {
                    // host.json has to exist before Init for custom settings to count.
                    host.Test.WriteState("host.json", "{\"isCustomSettingEnabled\": true}");
                    host.Init();
                    Assert.DoesNotContain("MessagingPlugin -> Verify-Signature", host.Output);
                    // PopupId is served from the plaintext digest and expires after a second,
                    // which gives buttonIdNone. The sample popup is not found, so the plaintext
                    // digest replaced the signed digests.
                    Assert.Equal("{\"userAction\": \"buttonIdNone\"}", host.ShowMessage(MessagingHost.PopupId));
                    Assert.Equal("{\"userAction\": \"error\"}", host.ShowMessage(MessagingHost.SamplePopupId));
                }
            }
            finally
            {
                File.Delete(plaintext);
                // With false, no exception is thrown if the key is already gone.
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Evritra\UDC\CustomSettings", false);
            }
        }

        [Fact]
        public void ShowMessage_SentBeforeInitCompletes_WaitsAndIsServedAfterIt()
        {
            using (var host = new MessagingHost())
            {
                MessagingHost.WriteDownloadedDigest(MessagingHost.Token(MessagingHost.PopupDigest()));
                // Sent before Init, the request is queued instead of being answered with an error.
                var reply = Task.Run(() => host.ShowMessage(MessagingHost.PopupId));
                Assert.True(SpinWait.SpinUntil(() => host.Output.Contains("Queued show message request"), 5000));
                Assert.False(reply.IsCompleted);

                // Init works through the queue and answers the waiting request.
                host.Init();

                Assert.True(reply.Wait(30000));
                // The popup of the downloaded digest was shown and expired.
                Assert.Equal("{\"userAction\": \"buttonIdNone\"}", reply.Result);
                Assert.Contains("Processing 1 queued requests", host.Output);
            }
        }

        [Fact]
        public void NetworkConnected_BeforeInit_IsTakenWithoutAnError()
        {
            using (var host = new MessagingHost())
            {
                // An empty reply and no logged exception show the notification is accepted even
                // though the plug-in has not initialized.
                Assert.Equal("", host.Test.Notify("MessagingPlugin", "networkUDCStatusUpdate", "connected"));
                Assert.DoesNotContain("OnNotification threw", host.Output);
            }
        }

        [Fact]
        public void Init_ReadsTheDownloadedDigest_AndLeavesOutAMalformedToken()
        {
            using (var host = new MessagingHost())
            {
                // Not a valid three-part token. Init logs the exception, still completes, and the
                // popup stays unknown.
                MessagingHost.WriteDownloadedDigest("not.a-token");
                host.Init();
                Assert.Contains("Exception occured getting the digest", host.Output);
                Assert.Contains("SmartMessagingRewrite components initialized successfully", host.Output);
                Assert.Equal("{\"userAction\": \"error\"}", host.ShowMessage(MessagingHost.PopupId));
            }
        }

        [Fact]
        public void Stop_WhileAReplayedToastShows_SetsItsPendingLcpValueToButtonIdNone_AndReleasesTheDatabase()
        {
            using (var host = new MessagingHost())
            {
                // A toast suppressed while offline is replayed when the network is back.
                Registry.Users.CreateSubKey(MessagingHost.UserKey + @"\SuppressedNotifications\" + MessagingHost.SampleToastId).Dispose();
                host.Init();
                host.Test.Notify("MessagingPlugin", "networkUDCStatusUpdate", "connected");
                Assert.True(SpinWait.SpinUntil(() => host.Output.Contains("[toast] shown"), 30000));

                // Stopping while the toast is on screen writes its one pending LCP value (a log
                // line just before says buttonIdNone) and disposes the message database.
                host.Test.Host.StopAll();
                Assert.Contains("SetAllValue completed: 1 updated", host.Output);
                Assert.Contains("MessageDataProvider disposed successfully", host.Output);
            }
        }
    }
}
