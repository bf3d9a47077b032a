// Stand-in for Vantage's RPC client (Evritra.Vantage.RpcClient), which hands a request to the
// Vantage service of a product and returns its response. Here the request is dropped as a file in
// <drop folder>/<product id>/ and the response is read from the file the receiver (UdcHost) writes
// beside it. The drop folder is the VANTAGE_RPC_DIR environment variable, else <temp>/vantage-rpc.
using System;
using System.IO;
using System.Threading;

namespace Evritra.Vantage
{
    public class RpcClient
    {
        public delegate void ProgressCallBack(string progress);

        public delegate void HeartBeatCallBack();

        public const string RequestSuffix = ".request.json";
        public const string ResponseSuffix = ".response.json";

        /// <summary>How long MakeRequest waits for the service's response.</summary>
        public static readonly TimeSpan ResponseTimeout = TimeSpan.FromSeconds(5);

        private readonly string _productId;

        public RpcClient(string productId)
        {
            _productId = productId;
        }

        public static string DropFolder
        {
            get
            {
                var folder = Environment.GetEnvironmentVariable("VANTAGE_RPC_DIR");
                return string.IsNullOrEmpty(folder) ? Path.Combine(Path.GetTempPath(), "vantage-rpc") : folder;
            }
        }

        /// <summary>
        /// Sends the request and returns the service's response text, or null when no service
        /// answered in time (the request is then withdrawn). The heartbeat is called each second
        /// while waiting.
        /// </summary>
        public string MakeRequest(string request, ProgressCallBack progressCallBack, HeartBeatCallBack heartBeatCallBack)
        {
            var folder = Path.Combine(DropFolder, _productId);
            Directory.CreateDirectory(folder);
            var id = Guid.NewGuid().ToString("N");
            var requestPath = Path.Combine(folder, id + RequestSuffix);
            var responsePath = Path.Combine(folder, id + ResponseSuffix);
            var partPath = Path.Combine(folder, id + ".part");
            File.WriteAllText(partPath, request);
            File.Move(partPath, requestPath);

            var deadline = DateTime.UtcNow + ResponseTimeout;
            var nextBeat = DateTime.UtcNow.AddSeconds(1);
            while (DateTime.UtcNow < deadline)
            {
                if (File.Exists(responsePath))
                {
                    var response = File.ReadAllText(responsePath);
                    File.Delete(responsePath);
                    return response;
                }
                if (DateTime.UtcNow >= nextBeat)
                {
                    heartBeatCallBack?.Invoke();
                    nextBeat = nextBeat.AddSeconds(1);
                }
                Thread.Sleep(50);
            }
            try { File.Delete(requestPath); } catch (IOException) { }
            return null;
        }
    }
}
