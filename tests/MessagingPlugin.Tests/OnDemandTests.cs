/*
 * Covers on-demand showmessage for toasts and popups, HideMessage, and the digest reload on
 * Receive-PackageInstallStatus. Show runs the command on a pool thread, because a synchronous
 * request blocks until the user answers or the message expires. Meanwhile the test drives popups
 * by finding the visible form and acting on its thread, and drives toasts with the host's
 * toast-click and toast-close commands. Replies are JSON strings carrying userAction. An
 * asynchronous request gets an empty userAction at once, and its result is sent later as
 * Receive-ShowMessageResult to a target chosen from the sender fields. Digests come from
 * MessagingHost.PopupDigest, ScheduledPassTests' builders or the signed package digest below.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Evritra.MessagingPlugin.Tests
{
    /// <summary>showmessage on demand, HideMessage and the package install reload, as UdcHost joins them.</summary>
    public class OnDemandTests
    {
        /// <summary>
        /// The target the async test expects when a request carries a sender id but no sender name.
        /// </summary>
        private const string DefaultSender = "0F9C839C-B366-47FC-9251-97B675DC39BB";
        /// <summary>
        /// Used for a message whose base filter the test machine does not match.
        /// </summary>
        private const string NotEligibleId = "aaaaaaaa-0000-4000-8000-000000000009";

        /// <summary>
        /// A signed plug-in digest (key of signingKeys.json): popup 5b0e9c3a-..04 (expires after 2 s)
        /// and toast 5b0e9c3a-..06 (display dates over).
        /// </summary>
        private const string PackageDigest = "eyJhbGciOiJSUzI1NiIsInR5cCI6IkpXVCJ9.eyJjb3VudCI6MiwiaGFzaE9mUmV2aXNpb25zIjoiIiwiZ2xvYmFsQ29uZmlnIjp7InBhdXNlQWxsIjpmYWxzZSwicGF1c2VBbGxBdXRvbWF0aWMiOmZhbHNlfSwibWVzc2FnZXMiOlt7ImlkIjoiNWIwZTljM2EtNmQyZi00YTcxLTllODgtN2M0YjFhMmQzZTA0IiwibmFtZSI6IlBhY2thZ2UgcG9wdXA6IGJhY2t1cCIsImNhdGVnb3J5IjoiZnVuY3Rpb25hbCIsImlzU2lsZW50IjpmYWxzZSwiaW5pdGlhdGl2ZSI6WyJCYWNrdXAiXSwiY3JpdGVyaWEiOnsic2NoZW1hVmVyc2lvbiI6IjIuMCIsInRyaWdnZXIiOiJBdXRvbWF0aWMiLCJkaXNwbGF5RGF0ZVN0YXJ0IjoiMDEvMDEvMjAyNCIsImRpc3BsYXlEYXRlU3RvcCI6IjEyLzMxLzIwMzAiLCJzdXBwb3J0ZWRHZW9zIjpbIioiXSwic3VwcG9ydGVkTGFuZ3MiOlsiKiJdLCJwcmlvcml0eSI6MSwibWF4RGlzcGxheUNvdW50IjozLCJtaW5UaW1lc3BhbkJldHdlZW4iOiJQVDFNIiwiYmFzZUZpbHRlciI6W3siZGV2aWNlX21hbnVmYWN0dXJlciI6ImV2cml0cmEifV0sImN1c3RvbUZpbHRlciI6W119LCJ2aXN1YWxWYXJpYW50cyI6W3siaWQiOiI2YzFmMGQ0Yi03ZTNhLTRiODItOGY5OS04ZDVjMmIzZTRmMDUiLCJuYW1lIjoicG9wdXAgQSIsInRhcmdldFJhbmdlTWluIjowLCJ0YXJnZXRSYW5nZU1heCI6MTAwLCJhcHBlbmRUcmFja2luZ1BhcmFtcyI6ZmFsc2UsIm5vdGlmeVdpdGhNcXR0IjpmYWxzZSwiZXhwaXJhdGlvbiI6IlBUMlMiLCJ0eXBlIjoicG9wdXAiLCJ0ZW1wbGF0ZU5hbWUiOiJUd29CdXR0b25zIiwidGl0bGUiOiJCYWNrIHVwIHlvdXIgZmlsZXMiLCJ0ZXh0IjoiVGhlIGJhY2t1cCB0b29sIGlzIGluc3RhbGxlZC4gQmFjayB1cCB5b3VyIGRvY3VtZW50cyBub3c_IiwiYnV0dG9uMVRleHQiOiJCYWNrIHVwIG5vdyIsImJ1dHRvbjFBY3Rpb24iOiJzdGFydEJhY2t1cCIsImJ1dHRvbjJUZXh0IjoiTGF0ZXIiLCJidXR0b24yQWN0aW9uIjoibGF0ZXIiLCJyZXNvdXJjZXMiOltdfV19LHsiaWQiOiI1YjBlOWMzYS02ZDJmLTRhNzEtOWU4OC03YzRiMWEyZDNlMDYiLCJuYW1lIjoiUGFja2FnZSB0b2FzdDogZW5kZWQgY2FtcGFpZ24iLCJjYXRlZ29yeSI6ImluZm9ybWF0aW9uYWwiLCJpc1NpbGVudCI6ZmFsc2UsImluaXRpYXRpdmUiOlsiQmFja3VwIl0sImNyaXRlcmlhIjp7InNjaGVtYVZlcnNpb24iOiIyLjAiLCJ0cmlnZ2VyIjoiQXV0b21hdGljIiwiZGlzcGxheURhdGVTdGFydCI6IjAxLzAxLzIwMjQiLCJkaXNwbGF5RGF0ZVN0b3AiOiIxMi8zMS8yMDI0Iiwic3VwcG9ydGVkR2VvcyI6WyIqIl0sInN1cHBvcnRlZExhbmdzIjpbIioiXSwicHJpb3JpdHkiOjIsIm1heERpc3BsYXlDb3VudCI6MywibWluVGltZXNwYW5CZXR3ZWVuIjoiUFQxTSIsImJhc2VGaWx0ZXIiOlt7ImRldmljZV9tYW51ZmFjdHVyZXIiOiJldnJpdHJhIn1dLCJjdXN0b21GaWx0ZXIiOltdfSwidmlzdWFsVmFyaWFudHMiOlt7ImlkIjoiNmMxZjBkNGItN2UzYS00YjgyLThmOTktOGQ1YzJiM2U0ZjA3IiwibmFtZSI6InRvYXN0IEEiLCJ0YXJnZXRSYW5nZU1pbiI6MCwidGFyZ2V0UmFuZ2VNYXgiOjEwMCwiYXBwZW5kVHJhY2tpbmdQYXJhbXMiOmZhbHNlLCJub3RpZnlXaXRoTXF0dCI6dHJ1ZSwiZXhwaXJhdGlvbiI6IlBUNDBTIiwidHlwZSI6InRvYXN0IiwidGVtcGxhdGVOYW1lIjoiVG9hc3RHZW5lcmljIiwid2luZG93c1RvYXN0WG1sIjoiPHRvYXN0IGxhdW5jaD1cImFjdGlvbklkPXRvYXN0Qm9keSZhbXA7YWN0aW9uSW50ZW50PWVuZ2FnZWQmYW1wO2FjdGlvblR5cGU9bm9uZVwiPjx2aXN1YWw-PGJpbmRpbmcgdGVtcGxhdGU9XCJUb2FzdEdlbmVyaWNcIj48dGV4dD5DYW1wYWlnbiBvdmVyPC90ZXh0Pjx0ZXh0PlRoaXMgb2ZmZXIgaGFzIGVuZGVkLjwvdGV4dD48L2JpbmRpbmc-PC92aXN1YWw-PC90b2FzdD4iLCJyZXNvdXJjZXMiOltdfV19XX0.XgGTDrznT5G9roPfMzwy_kxmD1Fnj_mHFw7NlYAHdzirWXt3364mcNZPoVTHX_Rs_nDbQfZvqIrWtv51P_QodLZyWdR7pMbieahyKGwrXdycz7YGSI0MV077K_RCTBW4TgPzewcRlSb7JF5ORetS5kOuwFy85YsP58aMdv8MPV25lu2hcFzx8WEEuZ0e0IG9PHl4ozzkm2tzea40dsGrpYoR7u1293d5lenZZ92CCwUOD1cKuAsGsnGsef4KwHd27tXsNHWU9_xc5gjxUrrXamvREBQ8Vl1Wffi8GHR1J8RFRLcjd7YilXZ-QTNT7Fbbc4O0FWlwaWWNjk2jwnqhBw";
        /// <summary>
        /// The popup in PackageDigest. It can be served only after a reload reads the repository
        /// again.
        /// </summary>
        private const string PackagePopupId = "5b0e9c3a-6d2f-4a71-9e88-7c4b1a2d3e04";

        /// <summary>
        /// A pool thread lets the test click, close or hide while the request is still blocked.
        /// </summary>
        private static Task<string> Show(MessagingHost host, JObject request) =>
            Task.Run(() => host.Test.Notify("MessagingPlugin", "showmessage", request.ToString()));

        /// <summary>
        /// The requestId comes back as action_param in the LCP notifications checked below.
        /// </summary>
        private static JObject Request(string messageId, string requestId = "req-1") =>
            new JObject { ["message_id"] = messageId, ["requestId"] = requestId };

        private static string Hide(MessagingHost host, string data) => host.Test.Notify("MessagingPlugin", "HideMessage", data);

        /// <summary>Runs an action on the popup window's own thread, once it is on screen.</summary>
        private static void OnPopup(Action<Form> action)
        {
            Form popup = null;
            // Polls the open forms until one is visible, for up to 30 s; the lambda assigns popup,
            // so the form it found is kept after the wait.
            Assert.True(SpinWait.SpinUntil(() => (popup = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible)) != null, 30000));
            // Form controls have to be used on the form's own thread. BeginInvoke only queues the
            // action, so the caller goes on waiting for the reply.
            popup.BeginInvoke(new Action(() => action(popup)));
        }

        /// <summary>
        /// Single throws unless exactly one button has that text, which also checks the button
        /// labels the variant renders.
        /// </summary>
        private static void Click(Form popup, string buttonText) =>
            popup.Controls.OfType<Button>().Single(b => b.Text == buttonText).PerformClick();

        [Fact]
        public void Toast_RepliesWithTheClickedAction_RejectsRepeats_AndHideMessageAnswersForIt()
        {
            using (var host = new MessagingHost())
            {
                host.Init();
                var reply = Show(host, Request(MessagingHost.SampleToastId));
                Assert.True(SpinWait.SpinUntil(() => host.Output.Contains("[toast] shown"), 30000));
                // A second request for a toast that is still showing is refused right away.
                // StartsWith leaves room for a reason after userAction.
                Assert.StartsWith("{\"userAction\": \"tooManyRequests\"", host.ShowMessage(MessagingHost.SampleToastId));
                // HideMessage does not close toasts, even when they are showing.
                Assert.Equal("{\"action\": \"cannot be closed\"}", Hide(host, "{\"message_id\":\"" + MessagingHost.SampleToastId + "\"}"));

                host.Test.Host.Execute("toast-click 1 2");
                Assert.True(reply.Wait(30000));
                // The host's toast-click command answers the waiting request with notNow.
                Assert.Equal("{\"userAction\": \"notNow\"}", reply.Result);
                Assert.True(SpinWait.SpinUntil(() => host.Output.Contains("[server] Notify-LCP received"), 5000));
                // The LCP payload is logged as escaped JSON, with the clicked value and the
                // request's id as action_param.
                Assert.Contains("\\\"value\\\":\\\"notNow\\\",\\\"action_param\\\":\\\"req-1\\\"", host.Output);
                // The same id again within 2 s, though nothing shows now.
                Assert.Equal("{\"userAction\": \"tooManyRequests\", \"reason\": \"Toast already displayed or shown too recently\"}",
                    host.ShowMessage(MessagingHost.SampleToastId));
                // The on-demand display counts for the message, not for its category's pacing.
                using (var status = Registry.Users.OpenSubKey(MessagingHost.UserKey + @"\ToastStatus"))
                {
                    Assert.Contains(MessagingHost.SampleToastId, status.GetSubKeyNames());
                    // The display is recorded under the message's own id in ToastStatus, and no
                    // key is made for its category.
                    Assert.DoesNotContain("informational", status.GetSubKeyNames());
                }

                // The toast was already answered, so HideMessage finds nothing to close.
                Assert.Equal("{\"action\": \"not found\"}", Hide(host, "{\"message_id\":\"" + MessagingHost.SampleToastId + "\"}"));
                Assert.Equal("{\"action\": \"error\", \"reason\": \"Failed to parse request\"}", Hide(host, "{not json"));
            }
        }

        [Fact]
        public void Toast_ClosedRepliesWithItsDeclineAction_AndOneThePlatformRefusesRepliesError()
        {
            const string closed = "c3000000-0000-4000-8000-000000000003", refused = "c4000000-0000-4000-8000-000000000004";
            // The second toast gets XML with no binding, so the platform refuses to raise it.
            var broken = ScheduledPassTests.Toast(refused);
            broken["visualVariants"][0]["windowsToastXml"] = "<toast><visual/></toast>";
            using (var host = new MessagingHost())
            {
                MessagingHost.WriteDownloadedDigest(MessagingHost.Token(ScheduledPassTests.Digest(ScheduledPassTests.Toast(closed), broken)));
                host.Init();
                var reply = Show(host, Request(closed));
                Assert.True(SpinWait.SpinUntil(() => host.Output.Contains("[toast] shown"), 30000));
                // Closing the toast without a click answers with its decline action, "no".
                host.Test.Host.Execute("toast-close " + closed);
                Assert.True(reply.Wait(30000));
                Assert.Equal("{\"userAction\": \"no\"}", reply.Result);

                Assert.Equal("{\"userAction\": \"error\"}", host.ShowMessage(refused));
                // The platform's refusal gives the error reply and this log line, and the request
                // does not hang.
                Assert.Contains("Windows Failed to raise a toast notification", host.Output);
            }
        }

        [Fact]
        public void SyncPopup_RepliesWithTheSecondButtonsAction_AndHideWhenTheUserClosesIt()
        {
            using (var host = new MessagingHost())
            {
                host.Init();
                var reply = Show(host, Request(MessagingHost.SamplePopupId));
                // "Not now" is the sample popup's second button; its action, notNow, is the reply.
                OnPopup(popup => Click(popup, "Not now"));
                Assert.True(reply.Wait(30000));
                Assert.Equal("{\"userAction\": \"notNow\"}", reply.Result);

                reply = Show(host, Request(MessagingHost.SamplePopupId));
                // Closing the window with no button gives "hide".
                OnPopup(popup => popup.Close());
                Assert.True(reply.Wait(30000));
                Assert.Equal("{\"userAction\": \"hide\"}", reply.Result);
                // Synchronous requests answer only through the reply, and no result is sent to a
                // sender.
                Assert.DoesNotContain("Receive-ShowMessageResult", host.Output);
            }
        }

        [Fact]
        public void SyncPopup_ActionWithQuotesAndBackslash_RepliesWithItAsAJsonString()
        {
            var digest = MessagingHost.PopupDigest();
            // Thirty seconds instead of the default one, so the popup is still up when the click
            // arrives.
            digest["messages"][0]["visualVariants"][0]["expiration"] = "PT30S";
            digest["messages"][0]["visualVariants"][0]["button1Action"] = "say \"ok\" \\ now";
            using (var host = new MessagingHost())
            {
                MessagingHost.WriteDownloadedDigest(MessagingHost.Token(digest));
                host.Init();
                var reply = Show(host, Request(MessagingHost.PopupId));
                OnPopup(popup => Click(popup, "OK"));
                Assert.True(reply.Wait(30000));
                // Parsing the reply shows that quotes and the backslash were escaped into valid
                // JSON and read back unchanged.
                Assert.Equal("say \"ok\" \\ now", (string)JObject.Parse(reply.Result)["userAction"]);
            }
        }

        [Fact]
        public void AsyncPopup_RepliesAtOnce_SendsTheResultToTheSender_AndRefusesASecondOne()
        {
            using (var host = new MessagingHost())
            {
                // Loads PopupId too, so the refused second request below names a message that
                // exists.
                MessagingHost.WriteDownloadedDigest(MessagingHost.Token(MessagingHost.PopupDigest()));
                host.Init();
                var request = Request(MessagingHost.SamplePopupId);
                request["async"] = "true";
                request["sender_id"] = "11111111-2222-3333-4444-555555555555";
                request["sender_name"] = "Vantage";
                // The async request answers at once with an empty userAction, before anything is
                // clicked.
                Assert.Equal("{\"userAction\": \"\"}", Show(host, request).Result);
                var second = Request(MessagingHost.PopupId);
                second["isAsync"] = "true";
                // While the first async popup is open, a second request marked with isAsync is
                // refused.
                Assert.Equal("{\"userAction\": \"tooManyRequests\"}", Show(host, second).Result);
                OnPopup(popup => Click(popup, "Turn on battery care"));
                Assert.True(SpinWait.SpinUntil(() => host.Output.Contains("[client] Receive-ShowMessageResult"), 30000));
                // The clicked button's action goes to the named sender, with its id and name in
                // the log line.
                Assert.Contains("Receive-ShowMessageResult to target 11111111-2222-3333-4444-555555555555 (Vantage): {\"userAction\": \"enableBatteryCare\"}", host.Output);

                // A sender id without a name: the result goes to the UDC; the popup expires.
                second["sender_id"] = "11111111-2222-3333-4444-555555555555";
                Assert.Equal("{\"userAction\": \"\"}", Show(host, second).Result);
                Assert.True(SpinWait.SpinUntil(() => host.Output.Contains("to target " + DefaultSender), 30000));
                // Nobody clicks, so the popup expires and buttonIdNone is sent.
                Assert.Contains("Receive-ShowMessageResult to target " + DefaultSender + " (UDC): {\"userAction\": \"buttonIdNone\"}", host.Output);
            }
        }

        [Fact]
        public void AsyncPopupRefused_LeavesAWaitingSyncToastWaitingForItsClick()
        {
            using (var host = new MessagingHost())
            {
                host.Init();
                var request = Request(MessagingHost.SamplePopupId);
                request["async"] = "true";
                // This async popup stays open for the rest of the test.
                Assert.Equal("{\"userAction\": \"\"}", Show(host, request).Result);
                var toast = Show(host, Request(MessagingHost.SampleToastId));
                Assert.True(SpinWait.SpinUntil(() => host.Output.Contains("[toast] shown"), 30000));
                // A second async popup is refused while the first one shows.
                Assert.Equal("{\"userAction\": \"tooManyRequests\"}", Show(host, request).Result);
                // The refusal does not answer the waiting synchronous toast; it still waits two
                // seconds later.
                Assert.False(toast.Wait(2000));

                host.Test.Host.Execute("toast-click 1 2");
                Assert.True(toast.Wait(30000));
                Assert.Equal("{\"userAction\": \"notNow\"}", toast.Result);
                // Closes the popup that was left open, so it does not remain on screen after the
                // test.
                OnPopup(popup => popup.Close());
            }
        }

        [Fact]
        public void UnknownAndNotEligibleMessages_AnswerError_AndNotifyLcpWhenAsked()
        {
            using (var host = new MessagingHost())
            {
                var digest = MessagingHost.PopupDigest(NotEligibleId);
                // A base filter naming another maker makes the message fail applicability.
                digest["messages"][0]["criteria"]["baseFilter"] = JArray.Parse("[{'device_manufacturer':'othermaker'}]");
                // notifyWithMqtt makes the plug-in report the applicability failure through
                // Notify-LCP.
                digest["messages"][0]["visualVariants"][0]["notifyWithMqtt"] = true;
                MessagingHost.WriteDownloadedDigest(MessagingHost.Token(digest));
                host.Init();

                Assert.Equal("{\"userAction\": \"error\"}", host.ShowMessage("aaaaaaaa-0000-4000-8000-0000000000ff"));
                // With no isMqttNotification on the request, an unknown id sends no LCP
                // notification.
                Assert.DoesNotContain("Notify-LCP", host.Output);
                // request_id stands in for requestId.
                var request = new JObject { ["message_id"] = "aaaaaaaa-0000-4000-8000-0000000000ff", ["request_id"] = "req-9", ["isMqttNotification"] = "True" };
                Assert.Equal("{\"userAction\": \"error\"}", Show(host, request).Result);
                // For an unknown id, the request's isMqttNotification is what asks for the
                // notification, and request_id is carried as action_param.
                Assert.Contains("\\\"action_param\\\": \\\"req-9\\\",\\\"failure_reason\\\": \\\"unknown messageId\\\"", host.Output);
                // A quote in the request id stays inside action_param.
                request["request_id"] = "req \"9\"";
                Assert.Equal("{\"userAction\": \"error\"}", Show(host, request).Result);
                var lcp = host.Output.Split('\n').Last(l => l.Contains("[server] Notify-LCP received"));
                // The log line holds an object whose param is itself a JSON string. Parsing both
                // levels shows the quoted request id comes back whole.
                Assert.Equal("req \"9\"", (string)JObject.Parse((string)JObject.Parse(lcp.Substring(lcp.IndexOf('{')))["param"])["action_param"]);

                // An eligible-but-filtered message gives a reason in the reply, and the LCP
                // notification uses the default req-1.
                Assert.Equal("{\"userAction\": \"error\", \"reason\": \"applicability failed\"}", host.ShowMessage(NotEligibleId));
                Assert.Contains("\\\"action_param\\\": \\\"req-1\\\",\\\"failure_reason\\\": \\\"applicability failed\\\"", host.Output);
            }
        }

        [Fact]
        public void PackageInstalled_ReloadsTheRepositoryDigests_OtherStatusesDoNot()
        {
            using (var host = new MessagingHost())
            {
                host.Init();
                // Written after Init, so this digest is not loaded yet and the popup is unknown.
                MessagingHost.WriteRepositoryDigest(PackageDigest);
                Assert.Equal("{\"userAction\": \"error\"}", host.ShowMessage(PackagePopupId));
                // Any status other than installed leaves the loaded digests as they are.
                host.Test.Notify("MessagingPlugin", "Receive-PackageInstallStatus", "{\"packageId\":\"p\",\"status\":\"downloading\"}");
                Assert.Equal("{\"userAction\": \"error\"}", host.ShowMessage(PackagePopupId));

                host.Test.Notify("MessagingPlugin", "Receive-PackageInstallStatus", "{\"packageId\":\"p\",\"status\":\"installed\"}");
                // After installed, the repository is read again, and the package popup is shown
                // and then expires unanswered.
                Assert.Equal("{\"userAction\": \"buttonIdNone\"}", host.ShowMessage(PackagePopupId));
            }
        }
    }
}
