// Stand-in for the native client-broker library (Evritra.Udc.ClientBroker): the unmanaged types
// and the calls NotificationBaseWrapper makes into them. Not the real library: an instance connects
// over a Unix domain socket (EVRITRA_UDC_SOCKET, default <temp>/evritra-udc.sock) to the UDC service
// (UdcHost), and the two sides exchange one JSON object per line:
//   {"kind":"hello", connection details}                  client -> service, once on Start
//   {"kind":"request","id":N,"command","data","target"}   client -> service, answered by a reply
//   {"kind":"notification","id":N,"command","data"}       service -> client, answered by a reply
//   {"kind":"reply","id":N,"result":{Result JSON}}
// Strings in the structs are UTF-8, zero-terminated, allocated with AllocString.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Mono.Unix;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Evritra.Udc.ClientBroker
{
    public unsafe struct Notification
    {
        public byte* command;
        public byte* data;
        public byte* target;
    }

    public unsafe struct Result
    {
        public byte isSuccess;
        public int errorCode;
        public byte* data;
        public byte* errorMessage;
        public byte* errorSource;
    }

    public unsafe struct ConnectionDetails
    {
        public int method;
        public int type;
        public int elevation;
        public byte* name;
        public byte* extensionId;
        public byte* extensionName;
        public byte* extensionVersion;
    }

    /// <summary>An instance: the handle of its connection.</summary>
    public struct INotificationBase
    {
        public int handle;
    }

    public static unsafe class NotificationBase
    {
        public const int Success = 0;
        public const int GeneralError = 1;
        public const int Uninitialized = 2;

        private static readonly Dictionary<int, Connection> Connections = new Dictionary<int, Connection>();
        private static int _nextHandle;

        public static string SocketPath =>
            Environment.GetEnvironmentVariable("EVRITRA_UDC_SOCKET") ?? Path.Combine(Path.GetTempPath(), "evritra-udc.sock");

        public static INotificationBase* Create(byte* role)
        {
            var instance = (INotificationBase*)Marshal.AllocHGlobal(sizeof(INotificationBase));
            lock (Connections)
            {
                instance->handle = ++_nextHandle;
                Connections[instance->handle] = new Connection { Role = ReadString(role) };
            }
            return instance;
        }

        /// <summary>Stops the instance and frees it; the pointer is invalid afterwards.</summary>
        public static void Release(INotificationBase* instance)
        {
            Stop(instance);
            lock (Connections) Connections.Remove(instance->handle);
            Marshal.FreeHGlobal((IntPtr)instance);
        }

        private static Connection Find(INotificationBase* instance)
        {
            if (instance == null) return null;
            lock (Connections) return Connections.TryGetValue(instance->handle, out var c) ? c : null;
        }

        /// <summary>Connects to the service and introduces the client; GeneralError when it can't.</summary>
        public static int Start(INotificationBase* instance, ConnectionDetails* details)
        {
            var connection = Find(instance);
            if (connection == null) return Uninitialized;
            if (connection.Socket != null) return GeneralError;
            var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            try
            {
                socket.Connect(new UnixEndPoint(SocketPath));
            }
            catch (SocketException)
            {
                socket.Close();
                return GeneralError;
            }
            var stream = new NetworkStream(socket, true);
            connection.Socket = socket;
            connection.Writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
            connection.Connected = true;
            connection.Write(new JObject
            {
                ["kind"] = "hello", ["role"] = connection.Role, ["method"] = details->method, ["type"] = details->type,
                ["elevation"] = details->elevation, ["name"] = ReadString(details->name),
                ["extensionId"] = ReadString(details->extensionId), ["extensionName"] = ReadString(details->extensionName),
                ["extensionVersion"] = ReadString(details->extensionVersion)
            });
            var reader = new StreamReader(stream, Encoding.UTF8);
            new Thread(() => connection.ReadLoop(reader)) { IsBackground = true }.Start();
            return Success;
        }

        /// <summary>Closes the connection; harmless when repeated or never started.</summary>
        public static void Stop(INotificationBase* instance)
        {
            Find(instance)?.Close();
        }

        /// <summary>
        /// Sends the notification and waits for the service's result: Uninitialized when not
        /// connected or the connection is lost, GeneralError when no result comes within timeoutMs.
        /// The caller frees the result with FreeResult.
        /// </summary>
        public static Result* SendAndWait(INotificationBase* instance, Notification* item, int timeoutMs)
        {
            var connection = Find(instance);
            if (connection == null || !connection.Connected)
                return NewResult(Failure(Uninitialized, "Not connected to the UDC service"));
            var reply = connection.Request(new JObject
            {
                ["kind"] = "request", ["command"] = ReadString(item->command), ["data"] = ReadString(item->data),
                ["target"] = ReadString(item->target)
            }, timeoutMs);
            return NewResult(reply ?? (connection.Connected
                ? Failure(GeneralError, $"No result within {timeoutMs} ms")
                : Failure(Uninitialized, "The connection to the UDC service was lost")));
        }

        /// <summary>Sets the function that receives pushed notifications (IntPtr.Zero: none).</summary>
        public static void SetNotificationCallback(INotificationBase* instance, IntPtr callback)
        {
            var connection = Find(instance);
            if (connection != null) connection.Callback = callback;
        }

        /// <summary>Sets the function that receives pushed notifications and returns their result.</summary>
        public static void SetNotificationCallbackResult(INotificationBase* instance, IntPtr callback)
        {
            var connection = Find(instance);
            if (connection != null) connection.CallbackResult = callback;
        }

        public static byte* AllocString(string text)
        {
            if (text == null) return null;
            var bytes = Encoding.UTF8.GetBytes(text);
            var p = (byte*)Marshal.AllocHGlobal(bytes.Length + 1);
            Marshal.Copy(bytes, 0, (IntPtr)p, bytes.Length);
            p[bytes.Length] = 0;
            return p;
        }

        public static string ReadString(byte* text)
        {
            if (text == null) return null;
            int length = 0;
            while (text[length] != 0) length++;
            return Encoding.UTF8.GetString(text, length);
        }

        public static void FreeString(byte* text)
        {
            if (text != null) Marshal.FreeHGlobal((IntPtr)text);
        }

        public static void FreeResult(Result* result)
        {
            if (result == null) return;
            FreeStrings(result);
            Marshal.FreeHGlobal((IntPtr)result);
        }

        private static void FreeStrings(Result* result)
        {
            FreeString(result->data);
            FreeString(result->errorMessage);
            FreeString(result->errorSource);
        }

        private static JObject Failure(int code, string message) => new JObject
        {
            ["isSuccess"] = false,
            ["cppCliMessage"] = new JObject
            {
                ["errorCode"] = new JObject { ["errorCode"] = code, ["errorMessage"] = message, ["errorSource"] = "ClientBroker" }
            }
        };

        private static Result* NewResult(JObject json)
        {
            var result = (Result*)Marshal.AllocHGlobal(sizeof(Result));
            result->isSuccess = (byte)((bool?)json["isSuccess"] == true ? 1 : 0);
            result->errorCode = (int?)json.SelectToken("cppCliMessage.errorCode.errorCode") ?? 0;
            result->data = AllocString((string)json.SelectToken("cppCliMessage.response.data"));
            result->errorMessage = AllocString((string)json.SelectToken("cppCliMessage.errorCode.errorMessage"));
            result->errorSource = AllocString((string)json.SelectToken("cppCliMessage.errorCode.errorSource"));
            return result;
        }

        private static JObject ToJson(Result* result) => new JObject
        {
            ["isSuccess"] = result->isSuccess != 0,
            ["cppCliMessage"] = new JObject
            {
                ["response"] = new JObject { ["data"] = ReadString(result->data) },
                ["errorCode"] = new JObject
                {
                    ["errorCode"] = result->errorCode, ["errorMessage"] = ReadString(result->errorMessage),
                    ["errorSource"] = ReadString(result->errorSource)
                }
            }
        };

        /// <summary>
        /// Hands a pushed notification to the registered function (the result one first) and
        /// returns the result to send back.
        /// </summary>
        private static JObject Deliver(Connection connection, JObject message)
        {
            var item = (Notification*)Marshal.AllocHGlobal(sizeof(Notification));
            item->command = AllocString((string)message["command"]);
            item->data = AllocString((string)message["data"]);
            item->target = null;
            var ret = (Result*)Marshal.AllocHGlobal(sizeof(Result));
            *ret = default(Result);
            try
            {
                IntPtr callbackResult = connection.CallbackResult, callback = connection.Callback;
                if (callbackResult != IntPtr.Zero)
                {
                    return ToJson(((delegate* unmanaged[Cdecl]<Result*, Notification*, Result*>)callbackResult)(ret, item));
                }
                if (callback != IntPtr.Zero)
                {
                    ((delegate* unmanaged[Cdecl]<Notification*, void>)callback)(item);
                    return new JObject { ["isSuccess"] = true };
                }
                return Failure(GeneralError, "No notification callback is registered");
            }
            catch (Exception ex)
            {
                return Failure(GeneralError, "Notification callback failed: " + ex.Message);
            }
            finally
            {
                FreeString(item->command);
                FreeString(item->data);
                Marshal.FreeHGlobal((IntPtr)item);
                FreeResult(ret);
            }
        }

        private sealed class Connection
        {
            public string Role;
            public Socket Socket;
            public StreamWriter Writer;
            public volatile bool Connected;
            public IntPtr Callback, CallbackResult;
            private readonly Dictionary<long, TaskCompletionSource<JObject>> _pending = new Dictionary<long, TaskCompletionSource<JObject>>();
            private long _nextId;
            private int _delivering;

            public void Write(JObject message)
            {
                lock (Writer) Writer.WriteLine(message.ToString(Formatting.None));
            }

            /// <summary>The reply's result, or null when none comes in time or the connection ends.</summary>
            public JObject Request(JObject message, int timeoutMs)
            {
                var tcs = new TaskCompletionSource<JObject>();
                long id;
                lock (_pending) _pending[id = ++_nextId] = tcs;
                message["id"] = id;
                try
                {
                    Write(message);
                    return tcs.Task.Wait(timeoutMs) ? tcs.Task.Result : null;
                }
                catch (Exception)
                {
                    // Writing failed: the socket is closed.
                    Close();
                    return null;
                }
                finally
                {
                    lock (_pending) _pending.Remove(id);
                }
            }

            public void ReadLoop(StreamReader reader)
            {
                try
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        var message = JObject.Parse(line);
                        if ((string)message["kind"] == "reply")
                        {
                            TaskCompletionSource<JObject> tcs;
                            lock (_pending) _pending.TryGetValue((long)message["id"], out tcs);
                            tcs?.TrySetResult((JObject)message["result"]);
                        }
                        else if ((string)message["kind"] == "notification")
                        {
                            new Thread(() => Reply(message)) { IsBackground = true }.Start();
                        }
                    }
                }
                catch (Exception)
                {
                    // The socket was closed by Stop or by the service.
                }
                Close();
            }

            private void Reply(JObject message)
            {
                Interlocked.Increment(ref _delivering);
                try
                {
                    var result = Deliver(this, message);
                    Write(new JObject { ["kind"] = "reply", ["id"] = message["id"], ["result"] = result });
                }
                catch (Exception)
                {
                    // The connection ended before the result could go back.
                }
                finally
                {
                    Interlocked.Decrement(ref _delivering);
                }
            }

            /// <summary>Lets callbacks that are running send their results first (up to a second).</summary>
            public void Close()
            {
                SpinWait.SpinUntil(() => _delivering == 0, 1000);
                Connected = false;
                try
                {
                    Socket?.Shutdown(SocketShutdown.Both);
                }
                catch (Exception)
                {
                }
                Socket?.Close();
                lock (_pending)
                {
                    foreach (var tcs in _pending.Values) tcs.TrySetResult(null);
                }
            }
        }
    }
}
