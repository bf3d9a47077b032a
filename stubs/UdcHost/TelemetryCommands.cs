// Stand-in for the UDC service: the commands the telemetry plug-in sends (InvokeHttp uploads to
// the server, GetEncryptedData with a data-protection public key), the status pushes that follow
// Get-UdcStatus, and console verbs that change the registration, network or device position.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UdcHost
{
    public static class TelemetryCommands
    {
        public const int ServerUnreachable = 503;
        public const int BadRequest = 400;

        /// <summary>
        /// Sends an HTTP request to the server on the plug-in's behalf: printed as the server
        /// would receive it. Fails when the device is not registered or not connected.
        /// </summary>
        [Command("InvokeHttp")]
        public static string InvokeHttp(CommandContext context)
        {
            var status = Status(context);
            if ((string)status["registrationStatus"] != "registered" || (string)status["networkStatus"] != "connected")
            {
                throw new CommandFailure(ServerUnreachable, $"server unreachable: {status["registrationStatus"]}, {status["networkStatus"]}");
            }
            var request = JObject.Parse(context.Data);
            var url = status["apiBaseUri"] + "/" + ((string)request["relativeUrl"])?.TrimStart('/');
            context.Host.Print($"[server] {request["httpMethod"]} {url} received ({request["headers"]?.ToString(Formatting.None)}): {request["payload"]}");
            return new JObject { ["httpResponseCode"] = "200", ["responseBody"] = "" }.ToString(Formatting.None);
        }

        /// <summary>
        /// Encrypts textToEncrypt with pubKey (an RSA public key, PEM or base64 DER
        /// SubjectPublicKeyInfo), RSA-OAEP; the reply's encryptedData is base64.
        /// </summary>
        [Command("GetEncryptedData")]
        public static string GetEncryptedData(CommandContext context)
        {
            var request = JObject.Parse(context.Data);
            RSAParameters key;
            try
            {
                key = RsaPublicKey.Read((string)request["pubKey"]);
            }
            catch (Exception ex)
            {
                throw new CommandFailure(BadRequest, "invalid public key: " + ex.Message);
            }
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportParameters(key);
                var encrypted = rsa.Encrypt(Encoding.UTF8.GetBytes((string)request["textToEncrypt"] ?? ""), true);
                return new JObject { ["encryptedData"] = Convert.ToBase64String(encrypted) }.ToString(Formatting.None);
            }
        }

        /// <summary>
        /// After answering Get-UdcStatus the service pushes the network and registration states
        /// to the plug-in that asked (a client-broker request has no plug-in to push to).
        /// </summary>
        public static void PushStatusAfterReply(CommandContext context)
        {
            if (context.Plugin == null) return;
            var status = Status(context);
            Task.Run(async () =>
            {
                await Task.Delay(100);
                Push(context.Host, context.Plugin, "networkUDCStatusUpdate", (string)status["networkStatus"]);
                Push(context.Host, context.Plugin, "registerUDCStatusUpdate", (string)status["registrationStatus"]);
            });
        }

        /// <summary>"registration registered|unregistered": changes udcStatus.json and pushes it.</summary>
        [ConsoleCommand("registration")]
        public static void Registration(Host host, string rest) => ChangeStatus(host, "registrationStatus", "registerUDCStatusUpdate", rest);

        /// <summary>"network connected|disconnected": changes udcStatus.json and pushes it.</summary>
        [ConsoleCommand("network")]
        public static void Network(Host host, string rest) => ChangeStatus(host, "networkStatus", "networkUDCStatusUpdate", rest);

        /// <summary>"move LATITUDE LONGITUDE": moves the location device (the GEOLOCATION_FILE).</summary>
        [ConsoleCommand("move")]
        public static void Move(Host host, string rest)
        {
            var file = Environment.GetEnvironmentVariable("GEOLOCATION_FILE");
            if (string.IsNullOrEmpty(file)) throw new InvalidOperationException("GEOLOCATION_FILE is not set");
            File.WriteAllText(file, rest.Trim());
            host.Print($"[host] the device is now at {rest.Trim()}");
        }

        private static void ChangeStatus(Host host, string field, string command, string value)
        {
            var path = Path.Combine(host.StateDir, "udcStatus.json");
            var status = JObject.Parse(File.ReadAllText(path));
            status[field] = value.Trim();
            File.WriteAllText(path, status.ToString());
            foreach (var plugin in host.Plugins) Push(host, plugin, command, value.Trim());
        }

        private static void Push(Host host, LoadedPlugin plugin, string command, string data)
        {
            host.Print($"[host] push {command} {data} to {plugin.Name}");
            host.Print($"[{plugin.Name}] reply: {host.Notify(plugin, command, data)}");
        }

        private static JObject Status(CommandContext context) => JObject.Parse(context.ReadState("udcStatus.json"));
    }
}
