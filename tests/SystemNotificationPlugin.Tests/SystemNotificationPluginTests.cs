/*
 * Runs SystemNotificationPlugin in UdcHost through TestHost: Init must ask the host for status and
 * device config and store FirstRunDate only on a first run, and notifications and stop must be
 * logged.
 */
using System.Threading;
using Evritra.Tests;
using Microsoft.Win32;
using Xunit;

namespace Evritra.SystemNotificationPlugin.Tests
{
    public class SystemNotificationPluginTests
    {
        private const string PluginKey = @"SOFTWARE\Evritra\UDC\Plugins\SystemNotificationPlugin";

        [Fact]
        public void Init_WritesFirstRunDateOnce_AndAsksTheHostForStatusAndConfig()
        {
            // With false the delete passes when the key is absent; removing the key makes the
            // first host's Init a true first run.
            Registry.LocalMachine.DeleteSubKeyTree(PluginKey, false);
            using (var first = new TestHost(typeof(SystemNotificationPlugin)))
            {
                first.Host.InitAll();
                Assert.Contains("SystemNotificationPlugin -> Get-UdcStatus", first.Output);
                Assert.Contains("SystemNotificationPlugin -> Get-DeviceConfig", first.Output);
            }
            // The ?. turns a missing key into null, which fails the next assertion.
            var written = Registry.LocalMachine.OpenSubKey(PluginKey)?.GetValue("FirstRunDate") as string;
            Assert.False(string.IsNullOrEmpty(written));

            // More than a second passes, so a second write of the current time would show as a
            // changed value.
            Thread.Sleep(1100);
            using (var second = new TestHost(typeof(SystemNotificationPlugin)))
            {
                second.Host.InitAll();
                Assert.DoesNotContain("Added first run date", second.Output);
            }
            Assert.Equal(written, Registry.LocalMachine.OpenSubKey(PluginKey).GetValue("FirstRunDate"));
        }

        [Fact]
        public void OnNotification_LogsTheCommandAndRepliesEmpty_StopIsLogged()
        {
            using (var host = new TestHost(typeof(SystemNotificationPlugin)))
            {
                Assert.Equal("", host.Notify("SystemNotificationPlugin", "Receive-DeviceConfig", "{\"x\":1}"));
                Assert.Contains("Info: Notification received : Receive-DeviceConfig {\"x\":1}", host.Output);
                // Stopped explicitly so the stop line can be checked; Dispose calls StopAll again
                // afterwards.
                host.Host.StopAll();
                Assert.Contains("Stop message received by SystemNotificationPlugin", host.Output);
            }
        }
    }
}
