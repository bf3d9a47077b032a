/*
 * Checks that EventLogMonitor calls back once for two power resumes inside its 60000 interval, and
 * that Stop halts it before the count is checked.
 */
using System.Threading;
using Evritra.Tests;
using PluginUtilities;
using UdcHost;
using Xunit;

namespace Evritra.PluginUtilities.Tests
{
    public class EventLogMonitorTests
    {
        [Fact]
        public void PowerResume_CallsBackOncePerInterval_UntilStopped()
        {
            using (var host = new TestHost())
            {
                int calls = 0;
                var monitor = new EventLogMonitor(new PluginHostInvokerV1(null), () => Interlocked.Increment(ref calls), 60000);
                monitor.Init();
                // One resume writes two entries, and a second resume falls within the interval.
                SystemEventCommands.PowerResume(host.Host, "");
                SpinWait.SpinUntil(() => Volatile.Read(ref calls) > 0, 5000);
                SystemEventCommands.PowerResume(host.Host, "");
                // Leaves time for the second resume to raise a callback if the interval did not
                // hold it back.
                Thread.Sleep(1000);
                monitor.Stop();
                Assert.Equal(1, calls);
            }
        }
    }
}
