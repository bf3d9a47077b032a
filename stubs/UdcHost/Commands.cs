// Stand-in for the UDC service's command handling: each host command is a static method marked
// [Command("name")] in any class of this assembly, taking the request data and returning the
// reply's data JSON; it throws CommandFailure to answer a failed Result. Console verbs are marked
// [ConsoleCommand("verb")] and take the rest of the line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Evritra.Udc.ClientBroker.Dotnet;
using Newtonsoft.Json;

namespace UdcHost
{
    [AttributeUsage(AttributeTargets.Method)]
    public class CommandAttribute : Attribute
    {
        public string Name { get; }
        public CommandAttribute(string name) { Name = name; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ConsoleCommandAttribute : Attribute
    {
        public string Verb { get; }
        public ConsoleCommandAttribute(string verb) { Verb = verb; }
    }

    public class CommandFailure : Exception
    {
        public int Code { get; }
        public CommandFailure(int code, string message) : base(message) { Code = code; }
    }

    /// <summary>The calling host, plug-in and request of one command.</summary>
    public class CommandContext
    {
        public Host Host;
        public LoadedPlugin Plugin;
        public string Data;
        public string StatePath(string name) => Path.Combine(Host.StateDir, name);
        public string ReadState(string name) => File.ReadAllText(StatePath(name));
    }

    public static class Commands
    {
        public const int UnknownCommand = 404;

        private static readonly MethodInfo[] Methods = typeof(Commands).Assembly.GetTypes()
            .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)).ToArray();

        private static readonly Dictionary<string, MethodInfo> Handlers = Methods
            .Where(m => m.GetCustomAttribute<CommandAttribute>() != null)
            .ToDictionary(m => m.GetCustomAttribute<CommandAttribute>().Name, StringComparer.OrdinalIgnoreCase);

        private static readonly Dictionary<string, MethodInfo> Verbs = Methods
            .Where(m => m.GetCustomAttribute<ConsoleCommandAttribute>() != null)
            .ToDictionary(m => m.GetCustomAttribute<ConsoleCommandAttribute>().Verb, StringComparer.OrdinalIgnoreCase);

        /// <summary>Answers a host command as the service's Result JSON.</summary>
        public static string Handle(Host host, LoadedPlugin plugin, string command, string data)
        {
            var result = new Result();
            try
            {
                if (command == null || !Handlers.TryGetValue(command, out var handler))
                {
                    throw new CommandFailure(UnknownCommand, $"Unknown command: {command}");
                }
                var context = new CommandContext { Host = host, Plugin = plugin, Data = data };
                result.cppCliMessage.response.data = (string)InvokeUnwrapped(handler, context);
                result.isSuccess = true;
            }
            catch (Exception ex)
            {
                result.cppCliMessage.errorCode.errorCode = ex is CommandFailure failure ? failure.Code : 500;
                result.cppCliMessage.errorCode.errorMessage = $"{command}: {ex.Message}";
                result.cppCliMessage.errorCode.errorSource = "UdcHost";
            }
            var json = JsonConvert.SerializeObject(result);
            host.Print($"[host] reply to {command}: {json}");
            return json;
        }

        /// <summary>Runs a console verb; false when the word is not one.</summary>
        public static bool RunConsoleVerb(Host host, string verb, string rest)
        {
            if (!Verbs.TryGetValue(verb, out var method)) return false;
            try
            {
                InvokeUnwrapped(method, host, rest);
            }
            catch (Exception ex)
            {
                host.Print($"[host] {verb} failed: {ex.Message}");
            }
            return true;
        }

        private static object InvokeUnwrapped(MethodInfo method, params object[] args)
        {
            try
            {
                return method.Invoke(null, args);
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException;
            }
        }
    }
}
