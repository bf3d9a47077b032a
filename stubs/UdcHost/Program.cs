// Stand-in for the UDC service (the host program that loads the plug-ins). Not the real service:
// it loads the plug-in assemblies named on its command line and joins them to a console.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace UdcHost
{
    public static class Program
    {
        /// <summary>
        /// UdcHost.exe [--state DIR] [--socket PATH] PLUGIN.dll ...; then console lines "PLUGIN COMMAND [DATA]",
        /// host verbs (see ConsoleCommand), and "quit".
        /// </summary>
        public static int Main(string[] args)
        {
            string stateDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "state");
            string socketPath = null;
            var plugins = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--state" && i + 1 < args.Length) stateDir = args[++i];
                else if (args[i] == "--socket" && i + 1 < args.Length) socketPath = args[++i];
                else plugins.Add(args[i]);
            }

            var host = new Host(stateDir, Console.Out);
            foreach (var path in plugins) host.Load(path);
            host.InitAll();
            BrokerService.Listen(host, socketPath);
            string line;
            var commands = new List<Task>();
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                // Console verbs run at once; plug-in commands run in the background, as the service
                // delivers them, so a verb (a toast clicked) or another command (HideMessage) can
                // answer a command waiting for the user.
                var text = line.Trim();
                if (text.Length == 0 || Commands.RunConsoleVerb(host, text.Split(' ')[0], text.Substring(text.Split(' ')[0].Length).Trim())) continue;
                commands.Add(Task.Run(() => host.Execute(text)));
            }
            Task.WaitAll(commands.ToArray());
            host.StopAll();
            return 0;
        }
    }
}
