/*
 * Drives a NotificationConnectionManager against a BrokerService that listens on a per-test socket
 * inside a TestHost. The tests check connecting with retry, command replies and error codes, and
 * notifications pushed back to the client callback. They also check reconnects after
 * StopAppExtension or a service stop, a temporary connection while the main one is busy, and
 * dispose. The constructor sets the socket variable, starts the service and then builds the
 * manager, so every test begins with a live pair. Tests that stop the service or swap the manager
 * change the _service and _manager fields, and Dispose tears down whatever those fields hold at
 * the end.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Evritra.Tests;
using Evritra.Udc.ClientBroker.Dotnet;
using UdcHost;
using Xunit;

namespace Evritra.ClientBroker.Tests
{
    /// <summary>A plug-in whose "Wait" command holds its reply until the test opens the gate.</summary>
    public class GatePlugin
    {
        /// <summary>
        /// Static, so its state outlives one test instance; a test that uses it resets it first,
        /// because a Set left over from an earlier test would let Wait return at once.
        /// </summary>
        public static readonly ManualResetEventSlim Gate = new ManualResetEventSlim();
        public GatePlugin(object pluginHost) { }
        public void Init() { }
        public void Stop() { }
        /// <summary>
        /// Holds the reply to any command for up to 5 s: "opened" if the test sets the gate in
        /// time, "timed out" otherwise.
        /// </summary>
        public string OnNotification(string command, string data) => Gate.Wait(5000) ? "opened" : "timed out";
    }

    public class ClientBrokerTests : IDisposable
    {
        private readonly TestHost _host = new TestHost(typeof(SystemNotificationPlugin.SystemNotificationPlugin), typeof(GatePlugin));
        /// <summary>
        /// A fresh path per test instance keeps one test's socket from meeting another's.
        /// </summary>
        private readonly string _socket = Path.Combine(Path.GetTempPath(), "evritra-udc-" + Guid.NewGuid().ToString("N") + ".sock");
        private BrokerService _service;
        private NotificationConnectionManager _manager;

        public ClientBrokerTests()
        {
            Environment.SetEnvironmentVariable("EVRITRA_UDC_SOCKET", _socket);
            Listen();
            _manager = NewManager("TestApp");
        }

        private static NotificationConnectionManager NewManager(string name)
        {
            // Passed by ref, so it needs a local variable; whatever the constructor leaves in it
            // is not used.
            Elevation? elevation = Elevation.User;
            return new NotificationConnectionManager(OnNotification, ref elevation, name, name, "1.0");
        }

        private static Result OnNotification(Notification notification)
        {
            // Makes the callback fail so a test can see how the failure travels back: error code
            // 100 together with the exception message.
            if (notification.command == "Throw") throw new InvalidOperationException("callback failed");
            var result = new Result { isSuccess = true };
            // Echoes the command and its data: pushing Receive-Hello with {"n":1} yields "got
            // Receive-Hello {"n":1}".
            result.cppCliMessage.response.data = "got " + notification.command + " " + notification.data;
            return result;
        }

        private void Listen() => _service = BrokerService.Listen(_host.Host, _socket);

        /// <summary>
        /// Blocks on the task; the data is always "{}", and 5000 is handed to the manager as its
        /// timeout.
        /// </summary>
        private Result Send(string command, string target = null) =>
            _manager.SendCommandAsync(new Notification { command = command, data = "{}", target = target }, 5000).Result;

        /// <summary>
        /// Counts matching lines rather than occurrences, so connect and disconnect messages can be
        /// tallied.
        /// </summary>
        private int Count(string text) => _host.Output.Split('\n').Count(l => l.Contains(text));

        private static void WaitFor(Func<bool> condition)
        {
            // Polls up to 100 times at 50 ms, about 5 s, then asserts once more so that a timeout
            // fails the test.
            for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(50);
            Assert.True(condition());
        }

        [Fact]
        public async Task Connects_WithRetryWhenTheServiceStartsLater_AndAnswersHostAndPluginCommands()
        {
            // One manager at a time: two in one process can hang in GC.WaitForPendingFinalizers under Mono.
            _service.Stop();
            _manager.Dispose();
            _manager = NewManager("LateApp");
            // SendCommandAsync waits for the connection before it returns its task.
            var early = Task.Run(() => _manager.SendCommandAsync(new Notification { command = "Get-UdcStatus", data = "" }).Result);
            // Lets the send start retrying before any service is listening.
            Thread.Sleep(300);
            Listen();
            // Racing against a 10 s delay turns a hang into a failed assertion instead of a stuck
            // run.
            Assert.Same(early, await Task.WhenAny(early, Task.Delay(10000)));
            Assert.True((await early).isSuccess);
            Assert.Contains("deviceId", (await early).cppCliMessage.response.data);
            Assert.Contains("client LateApp connected", _host.Output);

            Assert.True(Send("Receive-DeviceConfig", "SystemNotificationPlugin").isSuccess);
            Assert.Contains("Notification received : Receive-DeviceConfig {}", _host.Output);
        }

        [Fact]
        public void UnknownCommand_ComesBackFailedWithItsErrorCode()
        {
            var result = Send("Get-Nothing");
            Assert.False(result.isSuccess);
            Assert.Equal(Commands.UnknownCommand, result.cppCliMessage.errorCode.errorCode);
        }

        [Fact]
        public void PushedNotification_ReachesTheCallback_ItsResultGoesBack_AThrowingCallbackAnswers100()
        {
            Assert.True(Send("Get-UdcStatus").isSuccess);

            // Push returns one reply per connected client; Single also proves exactly one client
            // is connected.
            Assert.Contains("\"data\":\"got Receive-Hello {\\\"n\\\":1}\"", _service.Push("Receive-Hello", "{\"n\":1}").Single());
            var thrown = _service.Push("Throw", "").Single();
            Assert.Contains("\"errorCode\":100", thrown);
            Assert.Contains("callback failed", thrown);
        }

        [Fact]
        public void StopAppExtension_Reconnects_AndTheNextCommandSucceeds()
        {
            Assert.True(Send("Get-UdcStatus").isSuccess);
            Assert.Contains("got StopAppExtension", _service.Push("StopAppExtension", "").Single());
            // Two connect lines: the constructor's connection and the reconnect after
            // StopAppExtension.
            WaitFor(() => Count("client TestApp connected") == 2);
            Assert.True(Send("Get-UdcStatus").isSuccess);
        }

        [Fact]
        public void ServiceStopped_CommandFailsUninitialized_ThenTheNextSendReconnects()
        {
            Assert.True(Send("Get-UdcStatus").isSuccess);
            _service.Stop();
            WaitFor(() => Count("client TestApp disconnected") == 1);
            // The manager has already seen the disconnect, so the send fails with Uninitialized
            // instead of waiting.
            Assert.Equal((int)SdkError.Uninitialized, Send("Get-UdcStatus").cppCliMessage.errorCode.errorCode);
            Listen();
            Assert.True(Send("Get-UdcStatus").isSuccess);
        }

        [Fact]
        public async Task SendWhileTheSlotIsBusy_GoesThroughATemporaryConnection()
        {
            Assert.True(Send("Get-UdcStatus").isSuccess);
            GatePlugin.Gate.Reset();
            var held = Task.Run(() => _manager.SendCommandAsync(new Notification { command = "Wait", data = "", target = "GatePlugin" }).Result);
            // The log line, with empty data between the two spaces, shows Wait has reached the
            // host and is holding the main connection.
            WaitFor(() => _host.Output.Contains("-> Wait  to GatePlugin"));

            Assert.True(Send("Get-UdcStatus").isSuccess);
            // The second send went over a new connection that was opened and then closed, while
            // the held one stayed open.
            WaitFor(() => Count("client TestApp connected") == 2 && Count("client TestApp disconnected") == 1);
            // Releases the held command, whose answer must still arrive over the original
            // connection.
            GatePlugin.Gate.Set();
            Assert.Equal("opened", (await held).cppCliMessage.response.data);
        }

        [Fact]
        public void Dispose_EndsTheConnection_TwiceIsHarmless_ASendAfterFailsWithMinusOne()
        {
            Assert.True(Send("Get-UdcStatus").isSuccess);
            _manager.Dispose();
            // A second Dispose must not throw.
            _manager.Dispose();
            WaitFor(() => Count("client TestApp disconnected") == 1);
            var result = Send("Get-UdcStatus");
            Assert.False(result.isSuccess);
            Assert.Equal(-1, result.cppCliMessage.errorCode.errorCode);
        }

        public void Dispose()
        {
            _manager.Dispose();
            _service?.Stop();
            _host.Dispose();
        }
    }
}
