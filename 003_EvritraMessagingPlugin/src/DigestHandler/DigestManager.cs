/*
 * Builds and queries message digests from two sources: signed per-plugin files under a plugin
 * repository folder in common application data, and a single downloaded digest owned by
 * DownloadedMessageDigestHandler. Init loads the downloaded digest first, then scans the
 * repository. The scan runs each signed file through the plugin host's "Verify-Signature" command
 * and keeps one MessageDigestReader per plugin id. FindMessage searches the requested plugin's
 * reader, then every plugin reader, then the downloaded reader. HandleNetworkChange retries a
 * download that was put off because the machine was offline.
 */
using Evritra.MessagingPlugin.Providers;
using Evritra.MessagingPlugin.Utils;
using Evritra.PluginUtilities;
using Evritra.Udc.TelemetrySdk;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PluginUtilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Evritra.MessagingPlugin.DigestHandler
{
    public class DigestManager
    {
        private readonly string _pluginRepositoryPath;
        /// <summary>
        /// Keyed by plugin id, which is the first folder name below the repository root.
        /// LoadMessagesFromRepository clears and refills it, so a plugin removed from disk drops
        /// out on the next scan.
        /// </summary>
        private readonly Dictionary<string, MessageDigestReader> _pluginDigests = new Dictionary<string, MessageDigestReader>();
        private DownloadedMessageDigestHandler _downloadedMessageDigestHandler;
		private PluginHostInvokerV1 _pluginHost;
        private object _loadMessagesLockObj = new object();
        /// <summary>
        /// File name looked up beside the executing assembly. When it exists and custom settings
        /// enable plaintext digests, its content replaces every signed plugin digest.
        /// </summary>
        private readonly string PlaintextMessageDigest = "message_digest.en.json";

        /// <summary>
        /// Load all the messages from the installed plugins and records.
        /// </summary>
        /// <param name="pluginHost"></param>
        public DigestManager(PluginHostInvokerV1 pluginHost)
        {
            _pluginHost = pluginHost;
            string commonAppDataDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            // Built by string concatenation with backslashes, so this is a Windows-style path.
            _pluginRepositoryPath = commonAppDataDir + @"\Evritra\Udc\plugin-repository";
            _downloadedMessageDigestHandler = new DownloadedMessageDigestHandler(_pluginHost);
        }

        /// <summary>
        /// Returns the first path segment below the repository root, or empty when the path lies
        /// outside it. For example, plugin-repository\abc\v1\messages.json.signed gives "abc". Both
        /// sides are normalised with GetFullPath and compared case-insensitively.
        /// </summary>
        internal string GetPluginIdFromPath(string filePath)
        {
            string fullSearchPath = Path.GetFullPath(filePath);
            string rootPath = Path.GetFullPath(_pluginRepositoryPath);
            // The trailing separator stops a sibling folder such as "plugin-repository2" from
            // passing the prefix check.
            string validationPath = rootPath + Path.DirectorySeparatorChar;
            if (!fullSearchPath.StartsWith(validationPath, StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }

            string[] searchParts = fullSearchPath.Substring(validationPath.Length)
                .Split(new[] { Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);

            // Guards the case where nothing is left after the root prefix is removed.
            if (searchParts.Length == 0)
            {
                return string.Empty;
            }

            return searchParts[0];
        }

        public void Init()
        {
            _pluginHost.LogMessage(LogSeverity.Debug, "DigestManager::Init Enter");
            // The downloaded digest is loaded before the repository check, so it stays available
            // even when the repository folder does not exist.
            _downloadedMessageDigestHandler.Init();
            if (!Directory.Exists(_pluginRepositoryPath))
                return;
            LoadMessagesFromRepository();
            foreach (KeyValuePair<string, MessageDigestReader> kv in _pluginDigests)
            {
				_pluginHost.LogMessage(LogSeverity.Debug, "DigestManager::Init plugin id : "+ kv.Key.ToString() + " message digest : "+ kv.Value.GetMessages().ToString());
            }
			_pluginHost.LogMessage(LogSeverity.Debug, "DigestManager::Init exit");
        }
        /// <summary>
        /// Loads message digest from all the plugins in plugin-repository folder based on the format(.json.signed/.json).
        /// .json.signed - verify signature and after validation load messages
        /// .json - load messages
        /// </summary>
        public void LoadMessagesFromRepository()
        {
            // The lock stops two scans from interleaving their Clear and refill of _pluginDigests.
            lock (this._loadMessagesLockObj)
            {
                _pluginHost.LogMessage(LogSeverity.Debug, "LoadMessagesFromRepository Enter");
                _pluginDigests.Clear();

                // Only files named exactly messages.json.signed are taken, at any depth. Two such
                // files under the same plugin folder both map to one id, and the later one wins at
                // the assignment below.
                foreach (string file in Directory.GetFiles(_pluginRepositoryPath, "messages.json.signed", SearchOption.AllDirectories))
                {
                    // Each file gets its own try, so one unreadable or invalid digest does not
                    // stop the rest of the scan.
                    try
                    {
                        string pluginId = GetPluginIdFromPath(file);
                        if (!string.IsNullOrEmpty(pluginId))
                        {
                            // A null reader means verification failed or the file could not be
                            // read, and the plugin is left out.
                            var reader = VerifyPluginDigest(file);
                            if (reader != null)
                            {
                                _pluginDigests[pluginId] = reader;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _pluginHost.LogMessage(LogSeverity.Debug, "Error loading digest from " + file + ": " + ex.Message);
                    }
                }
            }
            _pluginHost.LogMessage(LogSeverity.Debug, "LoadMessagesFromRepository Exit");
        }
        
        /// <summary>
        /// The lookup order is the requested plugin, then every loaded plugin digest in dictionary
        /// order, then the downloaded digest. A null pluginId, or one that was never loaded, skips
        /// straight to the full search. The result is null when no source has the id.
        /// </summary>
        public virtual Message FindMessage(string messageId, string pluginId = null)
        {
            _pluginHost.LogMessage(LogSeverity.Debug, "FindMessage Enter");
            if (pluginId != null && _pluginDigests.TryGetValue(pluginId, out var pluginReader))
            {
                Message msg = pluginReader.GetMessageForId(messageId);
                if (msg != null)
                {
                    _pluginHost.LogMessage(LogSeverity.Debug, "Found message in requested plugin : " + pluginId.ToString());
                    return msg;
                }
            }

            foreach (var reader in _pluginDigests.Values)
            {
                Message msg = reader.GetMessageForId(messageId);
                if (msg != null)
                {
                    // This reverse lookup exists only to name the plugin in the log.
                    string readerPluginId = _pluginDigests.FirstOrDefault(kv => kv.Value == reader).Key;
                    _pluginHost.LogMessage(LogSeverity.Debug, "Found message in plugin : " + readerPluginId.ToString());
                    return msg;
                }
            }
            _pluginHost.LogMessage(LogSeverity.Debug, "Message not found in any plugin digests switch to download digest, FindMessage Exit ");
            return _downloadedMessageDigestHandler?.GetDigestReader()?.GetMessageForId(messageId);
        }
        /// <summary>
        /// To meet cmdlets requirement return the list of messages loaded from downloaded digest.
        /// </summary>
        /// <returns></returns>
        public List<Message> GetMessagesFromDownloadedDigest() 
        {
            // Returns null while no downloaded digest has been loaded.
            return _downloadedMessageDigestHandler?.GetDigestReader()?.GetMessages();
        }
        public virtual GlobalConfig GetGlobalConfigFromDigest()
        {
            return _downloadedMessageDigestHandler?.GetDigestReader()?.GetGlobalConfig();
        }

        public bool HandleDownloadOfDigest(DigestConfig digestConfig, Evritra.MessagingPlugin.Telemetry.TelemetryUtils telemetryUtils)
        {
            return _downloadedMessageDigestHandler.HandleDownloadOfDigest(digestConfig, telemetryUtils);
        }
        /// <summary>
        /// Returns a reader built from verified digest JSON, or null. If the plaintext file beside
        /// the assembly exists and the setting is on, that file is used and pluginDigestPath is
        /// ignored. Otherwise the raw file goes to the host's "Verify-Signature" command, and only
        /// responseCode 0 leads to decoding the token. A non-numeric responseCode yields null
        /// without a log entry, and any exception is logged and yields null.
        /// </summary>
        private MessageDigestReader VerifyPluginDigest(string pluginDigestPath)
        {
            MessageDigestReader reader = null;
            try
            {
                _pluginHost.LogMessage(LogSeverity.Debug, "VerifyPluginDigest Enter");
                var messagingPluginDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly()?.Location);
                var plainTextPath = Path.Combine(messagingPluginDirectory, PlaintextMessageDigest);
                CustomSettingsHelper._pluginHost = _pluginHost;
                if (File.Exists(plainTextPath) && CustomSettingsHelper.ShouldUsePlaintextMessageDigest())
                {
                    string digestJson = File.ReadAllText(plainTextPath);
                    reader = new MessageDigestReader(_pluginHost, digestJson);
                }
                else if (File.Exists(pluginDigestPath))
                {
                    string requestData = File.ReadAllText(pluginDigestPath);
                    var result = JsonConvert.DeserializeObject<Udc.ClientBroker.Dotnet.Result>(_pluginHost.Send("Verify-Signature", requestData));
                    // The broker reply carries a second JSON document in response.data, which
                    // holds responseCode.
                    JObject responseObj = JObject.Parse(result.cppCliMessage.response.data);
                    if (int.TryParse((string)responseObj["responseCode"], out int responseCode))
                    {
                        if (responseCode == 0)
                        {
                            var digestJson = Decoder.DecodeToken(requestData);
                            reader = new MessageDigestReader(_pluginHost, digestJson);
                        }
                        else
                        {
                            _pluginHost.LogMessage(LogSeverity.Debug, "Jwt validation failed.");
                        }
                    }
                }
                else
                {
					_pluginHost.LogMessage(LogSeverity.Debug, "Signed message digest does not exist");
                }
            }
            catch (Exception e)
            {
                _pluginHost.LogMessage(LogSeverity.Debug, "Exception during decoding " + e.Message);
            }
            _pluginHost.LogMessage(LogSeverity.Debug, "VerifyPluginDigest Exit");
            return reader;
        }
        public void HandleNetworkChange()
        {
            // Runs only when an earlier HandleDownloadOfDigest found no connection. The flag is
            // cleared first, so a missing digest config in app settings abandons the pending
            // download rather than keeping it queued.
            if( _downloadedMessageDigestHandler._downloadOnNetworkConnect == true)
            {
                _downloadedMessageDigestHandler._downloadOnNetworkConnect = false;
                var digestDetails = UtilityProvider.Instance.Get<AppSetting>()?.Settings?.General?.Digest;
                if (digestDetails != null)
                {
                    _downloadedMessageDigestHandler.HandleDownloadOfDigest(digestDetails, UtilityProvider.Instance.Get<Evritra.MessagingPlugin.Telemetry.TelemetryUtils>());
                }
            }
        }
    }
}
