// Stand-in for the Vantage service's receiving end: watches the Vantage RPC drop folder
// (stubs/VantageRpc: VANTAGE_RPC_DIR, else <temp>/vantage-rpc), prints each request a plug-in
// sends to Vantage and acknowledges it to the sender.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Evritra.Vantage;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UdcHost
{
    public static class VantageCommands
    {
        private static Timer _poll;
        private static int _busy;

        /// <summary>Starts watching the drop folder (once per process).</summary>
        public static void Attach(Host host)
        {
            if (_poll != null) return;
            _poll = new Timer(_ => Poll(), null, 0, 200);
        }

        private static void Poll()
        {
            if (Interlocked.Exchange(ref _busy, 1) == 1) return;
            try
            {
                var root = RpcClient.DropFolder;
                if (!Directory.Exists(root)) return;
                foreach (var path in Directory.GetFiles(root, "*" + RpcClient.RequestSuffix, SearchOption.AllDirectories).OrderBy(File.GetLastWriteTimeUtc))
                {
                    string request;
                    try
                    {
                        request = File.ReadAllText(path);
                        File.Delete(path);
                    }
                    catch (IOException)
                    {
                        continue; // withdrawn by its sender meanwhile
                    }
                    var productId = Path.GetFileName(Path.GetDirectoryName(path));
                    Host.Current?.Print($"[vantage] request to product {productId}: {request}");
                    var id = Path.GetFileName(path).Substring(0, Path.GetFileName(path).Length - RpcClient.RequestSuffix.Length);
                    var response = Acknowledge(request);
                    var part = Path.Combine(Path.GetDirectoryName(path), id + ".reply");
                    File.WriteAllText(part, response);
                    File.Move(part, Path.Combine(Path.GetDirectoryName(path), id + RpcClient.ResponseSuffix));
                }
            }
            catch (Exception ex)
            {
                Host.Current?.Print($"[vantage] receiving failed: {ex.Message}");
            }
            finally
            {
                Interlocked.Exchange(ref _busy, 0);
            }
        }

        /// <summary>The request's contract and command, answered as received (errorcode 0), or a bad request (1).</summary>
        private static string Acknowledge(string request)
        {
            try
            {
                var parsed = JObject.Parse(request);
                return new JObject
                {
                    ["contract"] = parsed["contract"],
                    ["command"] = parsed["command"],
                    ["errorcode"] = 0
                }.ToString(Formatting.None);
            }
            catch (JsonException ex)
            {
                return new JObject { ["errorcode"] = 1, ["errormessage"] = ex.Message }.ToString(Formatting.None);
            }
        }
    }
}
