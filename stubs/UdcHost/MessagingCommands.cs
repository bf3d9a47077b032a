// Stand-in for the UDC service's side of the messaging plug-in (003): at start it caches the
// machine information (machineinformationcached.json, from tags.json) and installs the sample
// plug-in repository (state/plugin-repository) under %ProgramData%\Evritra\Udc\plugin-repository,
// as the service keeps them; it verifies signed digests (Verify-Signature, keys in
// signingKeys.json), downloads the messaging digest with its etag from the state's digests folder
// (CheckEtagNGetDigestNSaveIfValid, DeleteDigestAndEtagCommand), answers warranty lookups from
// warranty.json (GetWarrantyInfoAndUpdateTagReg) and prints the popup results a plug-in sends
// its requester (Receive-ShowMessageResult).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UdcHost
{
    public static class MessagingCommands
    {
        public const string MessagingAppId = "46C44A27-EAAD-4593-9AA0-8FA0F87BF955";

        /// <summary>Verify-Signature response codes.</summary>
        public const string SignatureValid = "0", SignatureInvalid = "1", TokenMalformed = "2";

        private static readonly string[] MachineInfoKeys = { "os_region", "device_mt", "serial_number", "device_manufacturer" };

        private static string ProgramData => Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

        public static string PluginRepository => Path.Combine(ProgramData, "Evritra", "Udc", "plugin-repository");

        public static string MessagingDataFolder => Path.Combine(ProgramData, "Evritra", "Udc", "plugin-data", MessagingAppId);

        /// <summary>Where the messaging plug-in's MachineInformationCacheReader reads it (its own casing).</summary>
        public static string MachineInfoFile => Path.Combine(ProgramData, "evritra", "udc", "shared", "machineinformationcached.json");

        private static string DigestFile => Path.Combine(MessagingDataFolder, "digestv2.json.signed");

        private static string EtagFile => Path.Combine(MessagingDataFolder, "digestv2.etag.json");

        /// <summary>Caches the machine information and installs the state's plug-in repository.</summary>
        public static void Attach(Host host)
        {
            try
            {
                var tags = JObject.Parse(File.ReadAllText(Path.Combine(host.StateDir, "tags.json")));
                var info = new JObject();
                foreach (var key in MachineInfoKeys.Where(k => tags[k] != null)) info[key] = tags[key];
                WriteIfChanged(MachineInfoFile, info.ToString(Formatting.Indented));

                var repository = Path.Combine(host.StateDir, "plugin-repository");
                if (Directory.Exists(repository))
                {
                    foreach (var file in Directory.GetFiles(repository, "*", SearchOption.AllDirectories))
                    {
                        WriteIfChanged(Path.Combine(PluginRepository, file.Substring(repository.Length + 1)), File.ReadAllText(file));
                    }
                }
            }
            catch (Exception ex)
            {
                host.Print($"[host] machine information / plug-in repository not installed: {ex.Message}");
            }
        }

        /// <summary>
        /// The request is a signed digest (a JWT); responseCode 0 when its signature checks out
        /// with one of the keys in signingKeys.json, 1 when it does not, 2 when it is no JWT.
        /// </summary>
        [Command("Verify-Signature")]
        public static string VerifySignature(CommandContext context)
        {
            var keys = JObject.Parse(context.ReadState("signingKeys.json"))["publicKeys"]?.ToObject<List<string>>() ?? new List<string>();
            return new JObject { ["responseCode"] = CheckJwt(context.Data, keys) }.ToString(Formatting.None);
        }

        /// <summary>
        /// Downloads the messaging digest: fullUrl is served from the state's digests folder
        /// (digests/HOST/PATH), its etag is the SHA-256 of the content; when the etag changed (or
        /// no etag was asked for), the JWT's signature is checked with contentPublicKeys and a valid
        /// digest is saved as digestv2.json.signed in the messaging plug-in's data folder.
        /// </summary>
        [Command("CheckEtagNGetDigestNSaveIfValid")]
        public static string CheckEtagNGetDigestNSaveIfValid(CommandContext context)
        {
            var request = JObject.Parse(context.Data);
            var url = request["fullUrl"]?.ToString() ?? "";
            var isEtagNeeded = request["isEtagNeeded"]?.Value<bool>() ?? true;
            var keys = request["contentPublicKeys"]?.ToObject<List<string>>() ?? new List<string>();
            var reply = new JObject
            {
                ["httpResponseCode"] = "",
                ["responseBody"] = "",
                ["httpEtagResponseCode"] = "",
                ["EtagResponseBody"] = "",
                ["etagChanged"] = false,
                ["isMessageDigestSigned"] = false
            };

            var source = DigestSource(context, url);
            if (source == null || !File.Exists(source))
            {
                reply["httpResponseCode"] = "404";
                reply["httpEtagResponseCode"] = isEtagNeeded ? "404" : "";
                context.Host.Print($"[server] digest {url} (geo {request["geo"]}, lang {request["lang"]}): not found");
                return reply.ToString(Formatting.None);
            }

            var content = File.ReadAllText(source).Trim();
            var etag = "\"" + Hex(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(content))) + "\"";
            var last = File.Exists(EtagFile) ? JObject.Parse(File.ReadAllText(EtagFile)) : new JObject();
            var changed = last["url"]?.ToString() != url || last["etag"]?.ToString() != etag;
            reply["etagChanged"] = changed;
            if (isEtagNeeded)
            {
                reply["httpEtagResponseCode"] = "200";
                reply["EtagResponseBody"] = etag;
            }

            if (changed || !isEtagNeeded)
            {
                reply["httpResponseCode"] = "200";
                var signed = request["format"]?.ToString() == "jwt" && CheckJwt(content, keys) == SignatureValid;
                reply["isMessageDigestSigned"] = signed;
                if (signed)
                {
                    WriteIfChanged(DigestFile, content);
                    File.WriteAllText(EtagFile, new JObject { ["url"] = url, ["etag"] = etag }.ToString(Formatting.None));
                }
            }
            context.Host.Print($"[server] digest {url} (geo {request["geo"]}, lang {request["lang"]}): etag {etag}"
                               + (changed ? " changed" : " unchanged")
                               + (reply["httpResponseCode"].ToString() == "200"
                                   ? (reply["isMessageDigestSigned"].Value<bool>() ? ", downloaded and saved to " + DigestFile : ", downloaded, signature refused")
                                   : ""));
            return reply.ToString(Formatting.None);
        }

        /// <summary>Deletes the downloaded digest and its etag (for that URL; an empty URL: any).</summary>
        [Command("DeleteDigestAndEtagCommand")]
        public static string DeleteDigestAndEtag(CommandContext context)
        {
            var url = string.IsNullOrEmpty(context.Data) ? "" : JObject.Parse(context.Data)["digestUrl"]?.ToString() ?? "";
            var last = File.Exists(EtagFile) ? JObject.Parse(File.ReadAllText(EtagFile)) : new JObject();
            if (url.Length == 0 || last["url"] == null || last["url"].ToString() == url)
            {
                File.Delete(DigestFile);
                File.Delete(EtagFile);
                context.Host.Print($"[host] downloaded digest and etag deleted from {MessagingDataFolder}");
            }
            return "{}";
        }

        /// <summary>
        /// The warranty service's answer for the serial number, from warranty.json: Success with
        /// the dates, InvalidOrEmptyResponse for a record without a readable expiration date,
        /// RequestFailed (404) for a serial number it does not hold, RequestInvalid for a request
        /// without serial number, API key or https URL.
        /// </summary>
        [Command("GetWarrantyInfoAndUpdateTagReg")]
        public static string GetWarrantyInfo(CommandContext context)
        {
            var request = JObject.Parse(context.Data);
            var serial = request["serialNumber"]?.ToString() ?? "";
            var reply = new JObject
            {
                ["id"] = request["id"],
                ["httpResponseCode"] = "",
                ["httpResponseBody"] = "",
                ["warrantyCommandResponseCode"] = "RequestInvalid",
                ["expirationDate"] = "",
                ["smartPerformanceExpirationDate"] = "",
                ["smartLockExpirationDate"] = ""
            };
            if (serial.Length == 0 || string.IsNullOrEmpty(request["eServicesApiKey"]?.ToString())
                || !(request["warrantyUrl"]?.ToString() ?? "").StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                context.Host.Print($"[server] warranty request refused: serial number, API key or https URL missing");
                return reply.ToString(Formatting.None);
            }

            var records = JsonConvert.DeserializeObject<JObject>(context.ReadState("warranty.json"),
                new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
            var record = records.Properties()
                .FirstOrDefault(p => string.Equals(p.Name, serial, StringComparison.OrdinalIgnoreCase))?.Value as JObject;
            if (record == null)
            {
                reply["httpResponseCode"] = "404";
                reply["warrantyCommandResponseCode"] = "RequestFailed";
            }
            else
            {
                reply["httpResponseCode"] = "200";
                reply["httpResponseBody"] = record.ToString(Formatting.None);
                foreach (var key in new[] { "expirationDate", "smartPerformanceExpirationDate", "smartLockExpirationDate" })
                {
                    reply[key] = record[key]?.ToString() ?? "";
                }
                reply["warrantyCommandResponseCode"] = DateTime.TryParse(reply["expirationDate"].ToString(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal, out _) ? "Success" : "InvalidOrEmptyResponse";
            }
            context.Host.Print($"[server] warranty lookup for serial {serial}: {reply["warrantyCommandResponseCode"]}");
            return reply.ToString(Formatting.None);
        }

        /// <summary>A popup's result for the program that asked for it (a client, not the host): printed.</summary>
        [Command("Receive-ShowMessageResult")]
        public static string ReceiveShowMessageResult(CommandContext context)
        {
            context.Host.Print($"[client] Receive-ShowMessageResult received: {context.Data}");
            return "{}";
        }

        /// <summary>The file for https://HOST/PATH in the state's digests folder, or null.</summary>
        private static string DigestSource(CommandContext context, string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps) return null;
            var relative = Uri.UnescapeDataString(uri.AbsolutePath).Trim('/');
            if (relative.Length == 0 || relative.Split('/').Contains("..")) return null;
            return Path.Combine(context.StatePath("digests"), uri.Host, relative);
        }

        /// <summary>Checks an RS256/RS384/RS512 JWT against the public keys (base64 or PEM SubjectPublicKeyInfo).</summary>
        private static string CheckJwt(string token, IEnumerable<string> publicKeys)
        {
            byte[] signedPart, signature;
            HashAlgorithmName hash;
            try
            {
                var parts = (token ?? "").Trim().Split('.');
                if (parts.Length != 3) return TokenMalformed;
                var header = JObject.Parse(Encoding.UTF8.GetString(FromBase64Url(parts[0])));
                JToken.Parse(Encoding.UTF8.GetString(FromBase64Url(parts[1])));
                switch (header["alg"]?.ToString())
                {
                    case "RS256": hash = HashAlgorithmName.SHA256; break;
                    case "RS384": hash = HashAlgorithmName.SHA384; break;
                    case "RS512": hash = HashAlgorithmName.SHA512; break;
                    default: return SignatureInvalid;
                }
                signedPart = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
                signature = FromBase64Url(parts[2]);
            }
            catch (Exception ex) when (ex is FormatException || ex is JsonException || ex is ArgumentException)
            {
                return TokenMalformed;
            }

            foreach (var key in publicKeys)
            {
                try
                {
                    using (var rsa = new RSACryptoServiceProvider())
                    {
                        rsa.ImportParameters(RsaPublicKey.Read(key));
                        if (rsa.VerifyData(signedPart, signature, hash, RSASignaturePadding.Pkcs1)) return SignatureValid;
                    }
                }
                catch (Exception ex) when (ex is FormatException || ex is CryptographicException || ex is IndexOutOfRangeException)
                {
                    // not a usable key: try the next
                }
            }
            return SignatureInvalid;
        }

        private static byte[] FromBase64Url(string text)
        {
            var base64 = text.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
        }

        private static string Hex(byte[] bytes) => string.Concat(bytes.Select(b => b.ToString("x2")));

        /// <summary>Writes the file (creating its folder) unless it already holds that text.</summary>
        private static void WriteIfChanged(string path, string text)
        {
            if (File.Exists(path) && File.ReadAllText(path) == text) return;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var part = path + ".part";
            File.WriteAllText(part, text);
            if (File.Exists(path)) File.Delete(path);
            File.Move(part, path);
        }
    }
}
