// Stand-in for the UDC service: keeps the loaded plug-ins, answers their host calls from the
// state folder (see Commands) and runs the console lines.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UdcHost
{
    public class Host
    {
        public string StateDir { get; }
        public List<LoadedPlugin> Plugins { get; } = new List<LoadedPlugin>();
        private readonly TextWriter _out;
        private readonly object _outLock = new object();
        public static Host Current { get; private set; }

        public Host(string stateDir, TextWriter output)
        {
            StateDir = Path.GetFullPath(stateDir);
            _out = output;
            Current = this;
            ToastCommands.Attach(this);
            VantageCommands.Attach(this);
            MessagingCommands.Attach(this);
        }

        public void Print(string text)
        {
            lock (_outLock) { _out.WriteLine(text); _out.Flush(); }
        }

        /// <summary>
        /// Creates each public class of the assembly that has an (object) constructor and
        /// Init/OnNotification/Stop, handing it a host object of its own.
        /// </summary>
        public void Load(string assemblyPath)
        {
            var assembly = Assembly.LoadFrom(Path.GetFullPath(assemblyPath));
            foreach (var type in assembly.GetExportedTypes())
            {
                if (type.IsAbstract || type.GetConstructor(new[] { typeof(object) }) == null) continue;
                if (type.GetMethod("Init", Type.EmptyTypes) == null || type.GetMethod("Stop", Type.EmptyTypes) == null
                    || type.GetMethod("OnNotification", new[] { typeof(string), typeof(string) }) == null) continue;
                var plugin = new LoadedPlugin { Name = type.Name, Type = type };
                plugin.Instance = Activator.CreateInstance(type, new PluginHost(this, plugin));
                Plugins.Add(plugin);
                Print($"[host] loaded {type.FullName} from {assemblyPath}");
            }
        }

        public void InitAll()
        {
            foreach (var plugin in Plugins) Call(plugin, "Init");
        }

        public void StopAll()
        {
            foreach (var plugin in Plugins) Call(plugin, "Stop");
        }

        public LoadedPlugin Find(string name) =>
            Plugins.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)
                                        || string.Equals(p.Type.FullName, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>Hands a command to a plug-in's OnNotification and returns its reply.</summary>
        public string Notify(LoadedPlugin plugin, string command, string data) =>
            Call(plugin, "OnNotification", command, data ?? "") as string;

        private object Call(LoadedPlugin plugin, string method, params object[] args)
        {
            try
            {
                return plugin.Type.GetMethod(method, args.Select(a => typeof(string)).ToArray()).Invoke(plugin.Instance, args);
            }
            catch (TargetInvocationException ex)
            {
                Print($"[host] {plugin.Name}.{method} threw {ex.InnerException}");
                return null;
            }
        }

        /// <summary>
        /// Runs one console line: a host verb, or "PLUGIN COMMAND [DATA]" ("*" for every
        /// plug-in), printing each reply.
        /// </summary>
        public void Execute(string line)
        {
            var parts = line.Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            if (Commands.RunConsoleVerb(this, parts[0], line.Trim().Substring(parts[0].Length).Trim()))
            {
                return;
            }
            var targets = parts[0] == "*" ? Plugins.ToList() : new[] { Find(parts[0]) }.Where(p => p != null).ToList();
            if (targets.Count == 0 || parts.Length < 2)
            {
                Print($"[host] usage: PLUGIN COMMAND [DATA]; plug-ins: {string.Join(", ", Plugins.Select(p => p.Name))}");
                return;
            }
            foreach (var plugin in targets)
            {
                Print($"[{plugin.Name}] reply: {Notify(plugin, parts[1], parts.Length > 2 ? parts[2] : "")}");
            }
        }
    }

    public class LoadedPlugin
    {
        public string Name;
        public Type Type;
        public object Instance;
    }

    /// <summary>
    /// The object each plug-in gets as its host: one public overload of each method, since the
    /// plug-ins look them up by bare name.
    /// </summary>
    public class PluginHost
    {
        private static readonly string[] LevelNames = { "Off", "Error", "Warning", "Info", "Debug" };
        private readonly Host _host;
        private readonly LoadedPlugin _plugin;

        public PluginHost(Host host, LoadedPlugin plugin)
        {
            _host = host;
            _plugin = plugin;
        }

        public string Send(string command, string data)
        {
            _host.Print($"[host] {_plugin.Name} -> {command} {data}");
            return Commands.Handle(_host, _plugin, command, data);
        }

        public string SendToTarget(string command, string data, string targetId, string targetName)
        {
            _host.Print($"[host] {_plugin.Name} -> {command} to target {targetId} ({targetName}): {data}");
            return Commands.Handle(_host, _plugin, command, data);
        }

        public void LogMessage(int level, string text)
        {
            var name = level >= 0 && level < LevelNames.Length ? LevelNames[level] : level.ToString();
            _host.Print($"[{_plugin.Name}] {name}: {text}");
        }
    }
}
