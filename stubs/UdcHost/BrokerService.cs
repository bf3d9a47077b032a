// Stand-in for the UDC service's client-broker side: listens on a Unix domain socket for the
// clients of 002 (NotificationBaseWrapper over stubs/ClientBroker, one JSON object per line, see
// there). A client's command is answered like a plug-in's Send (Commands.Handle), or, when it names
// a loaded plug-in as target, handed to that plug-in's OnNotification; the console verb
// "push COMMAND [DATA]" sends a notification to every connected client and prints their results.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Evritra.Udc.ClientBroker.Dotnet;
using Mono.Unix;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UdcHost
{
    public class BrokerService
    {
        /// <summary>How long a push waits for each client's result.</summary>
        public const int PushTimeoutMs = 10000;

        public static BrokerService Current { get; private set; }
        public string SocketPath { get; }
        private readonly Host _host;
        private readonly Socket _listener;
        private readonly List<Client> _clients = new List<Client>();

        /// <summary>
        /// Starts listening on socketPath; null means EVRITRA_UDC_SOCKET, else
        /// &lt;temp&gt;/evritra-udc.sock (where the clients look by default). When it can't (the
        /// path taken by another user), the host goes on without clients.
        /// </summary>
        public static BrokerService Listen(Host host, string socketPath)
        {
            try
            {
                return Current = new BrokerService(host, socketPath ?? Evritra.Udc.ClientBroker.NotificationBase.SocketPath);
            }
            catch (Exception ex)
            {
                host.Print($"[host] not listening for client-broker connections: {ex.Message}");
                return null;
            }
        }

        private BrokerService(Host host, string socketPath)
        {
            _host = host;
            SocketPath = Path.GetFullPath(socketPath);
            if (File.Exists(SocketPath)) File.Delete(SocketPath);
            _listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            _listener.Bind(new UnixEndPoint(SocketPath));
            _listener.Listen(16);
            new Thread(AcceptLoop) { IsBackground = true }.Start();
            host.Print($"[host] listening for client-broker connections on {SocketPath}");
        }

        public void Stop()
        {
            _listener.Close();
            lock (_clients) foreach (var client in _clients.ToList()) client.Socket.Shutdown(SocketShutdown.Both);
            File.Delete(SocketPath);
        }

        private void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    var client = new Client(_listener.Accept());
                    lock (_clients) _clients.Add(client);
                    new Thread(() => ReadLoop(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // The listener was closed.
            }
        }

        private void ReadLoop(Client client)
        {
            try
            {
                string line;
                while ((line = client.Reader.ReadLine()) != null)
                {
                    var message = JObject.Parse(line);
                    switch ((string)message["kind"])
                    {
                        case "hello":
                            client.Name = (string)message["extensionName"];
                            _host.Print($"[host] client {client.Name} connected ({message["role"]}, version {message["extensionVersion"]}, elevation {(Elevation)(int)message["elevation"]})");
                            break;
                        case "request":
                            new Thread(() => Answer(client, message)) { IsBackground = true }.Start();
                            break;
                        case "reply":
                            client.Replied((long)message["id"], message["result"].ToString(Formatting.None));
                            break;
                    }
                }
            }
            catch (Exception)
            {
                // The client's socket was closed.
            }
            lock (_clients) _clients.Remove(client);
            client.Socket.Close();
            client.Replied(-1, null);
            _host.Print($"[host] client {client.Name} disconnected");
        }

        private void Answer(Client client, JObject request)
        {
            string command = (string)request["command"], data = (string)request["data"], target = (string)request["target"];
            var plugin = string.IsNullOrEmpty(target) ? null : _host.Find(target);
            _host.Print($"[host] client {client.Name} -> {command} {data}{(plugin != null ? " to " + plugin.Name : "")}");
            string json;
            if (plugin != null)
            {
                var result = new Result { isSuccess = true };
                result.cppCliMessage.response.data = _host.Notify(plugin, command, data);
                json = JsonConvert.SerializeObject(result);
                _host.Print($"[host] reply from {plugin.Name} to {command}: {json}");
            }
            else
            {
                json = Commands.Handle(_host, null, command, data);
            }
            try
            {
                client.Write(new JObject { ["kind"] = "reply", ["id"] = request["id"], ["result"] = JObject.Parse(json) });
            }
            catch (Exception)
            {
                // The client went away before its result.
            }
        }

        /// <summary>Sends a notification to every connected client; returns their results (null: none).</summary>
        public List<string> Push(string command, string data)
        {
            List<Client> clients;
            lock (_clients) clients = _clients.ToList();
            if (clients.Count == 0) _host.Print("[host] no client is connected");
            var tasks = clients.Select(client => client.Notify(command, data)).ToList();
            var results = new List<string>();
            for (int i = 0; i < clients.Count; i++)
            {
                var result = tasks[i].Wait(PushTimeoutMs) ? tasks[i].Result : null;
                _host.Print($"[host] client {clients[i].Name} result for {command}: {result ?? "none"}");
                results.Add(result);
            }
            return results;
        }

        [ConsoleCommand("push")]
        public static void PushVerb(Host host, string rest)
        {
            var parts = rest.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) throw new ArgumentException("usage: push COMMAND [DATA]");
            if (Current == null) throw new InvalidOperationException("not listening for client-broker connections");
            Current.Push(parts[0], parts.Length > 1 ? parts[1] : "");
        }

        private class Client
        {
            public readonly Socket Socket;
            public readonly StreamReader Reader;
            private readonly StreamWriter _writer;
            public string Name = "?";
            private readonly Dictionary<long, TaskCompletionSource<string>> _pending = new Dictionary<long, TaskCompletionSource<string>>();
            private long _nextId;

            public Client(Socket socket)
            {
                Socket = socket;
                var stream = new NetworkStream(socket, true);
                Reader = new StreamReader(stream, Encoding.UTF8);
                _writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
            }

            public void Write(JObject message)
            {
                lock (_writer) _writer.WriteLine(message.ToString(Formatting.None));
            }

            public Task<string> Notify(string command, string data)
            {
                var tcs = new TaskCompletionSource<string>();
                long id;
                lock (_pending) _pending[id = ++_nextId] = tcs;
                try
                {
                    Write(new JObject { ["kind"] = "notification", ["id"] = id, ["command"] = command, ["data"] = data });
                }
                catch (Exception)
                {
                    tcs.TrySetResult(null);
                }
                return tcs.Task;
            }

            /// <summary>Completes the push with that id; id -1 ends every waiting push (disconnected).</summary>
            public void Replied(long id, string result)
            {
                lock (_pending)
                {
                    foreach (var entry in _pending.Where(p => id == -1 || p.Key == id).ToList())
                    {
                        entry.Value.TrySetResult(result);
                        _pending.Remove(entry.Key);
                    }
                }
            }
        }
    }
}
