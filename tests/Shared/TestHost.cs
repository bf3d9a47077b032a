using System;
using System.IO;
using UdcHost;

namespace Evritra.Tests
{
    /// <summary>
    /// A UdcHost over a fresh copy of the sample state, with the plug-ins loaded as UdcHost
    /// loads them; its printed lines are kept in Output.
    /// </summary>
    public sealed class TestHost : IDisposable
    {
        public Host Host { get; }
        public string StateDir { get; }
        private readonly StringWriter _output = new StringWriter();
        private readonly TextWriter _writer;

        static TestHost()
        {
            // Mono's file-backed registry and event log, in folders of this test run.
            var root = Path.Combine(Path.GetTempPath(), "evritra-tests-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(root, "registry"));
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(root, "eventlog"));
            Environment.SetEnvironmentVariable("EVRITRA_TELEMETRY_DIR", Path.Combine(root, "telemetry"));
        }

        public TestHost(params Type[] pluginTypes)
        {
            StateDir = Path.Combine(Path.GetTempPath(), "evritra-state-" + Guid.NewGuid().ToString("N"));
            CopyDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "state"), StateDir);
            _writer = TextWriter.Synchronized(_output);
            Host = new Host(StateDir, _writer);
            foreach (var type in pluginTypes)
            {
                Host.Load(type.Assembly.Location);
            }
        }

        // The synchronized writer locks on itself while writing; reading takes the same lock.
        public string Output { get { lock (_writer) return _output.ToString(); } }

        public string Notify(string plugin, string command, string data) => Host.Notify(Host.Find(plugin), command, data);

        public void WriteState(string name, string text) => File.WriteAllText(Path.Combine(StateDir, name), text);

        private static void CopyDirectory(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (var file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (var dir in Directory.GetDirectories(from)) CopyDirectory(dir, Path.Combine(to, Path.GetFileName(dir)));
        }

        public void Dispose()
        {
            Host.StopAll();
            try { Directory.Delete(StateDir, true); } catch (IOException) { }
        }
    }
}
