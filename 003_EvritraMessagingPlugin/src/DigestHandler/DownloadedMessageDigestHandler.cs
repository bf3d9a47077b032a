/*
 * Keeps the single downloaded message digest reader and refreshes it through the plugin host's
 * "CheckEtagNGetDigestNSaveIfValid" command. GetDownloadedMessageDigest reads either a plaintext
 * file (when custom settings allow) or the signed file from common application data and decodes
 * it. LoadDownloadedDigest and HandleMessageDigestChange then create or update the shared
 * MessageDigestReader. HandleDownloadOfDigest is the refresh entry: it puts the work off when
 * offline, checks the URL and keys, runs one check, optionally a Retry cycle, and reloads the
 * reader after a signed download. The last-check time and success flag live under the current
 * user's SID in HKEY_USERS, so Init must run before the timestamp methods to set that path.
 */
using Evritra.MessagingPlugin.Telemetry;
using Evritra.MessagingPlugin.Utils;
using Evritra.PluginUtilities;
using Evritra.Udc.TelemetrySdk;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PluginUtilities;
using PluginUtilities.Helpers;
using System;
using System.Globalization;
using System.IO;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

namespace Evritra.MessagingPlugin.DigestHandler
{
    public class DownloadedMessageDigestHandler
    {
        /// <summary>
        /// Serialises whole HandleDownloadOfDigest runs.
        /// </summary>
        private object _downloadLockObj = new object();
        /// <summary>
        /// Serialises reads of the digest files in GetDownloadedMessageDigest.
        /// </summary>
        private object _loadMessageDigestFileLockObj = new object();
        /// <summary>
        /// Relative to CommonApplicationData; the plaintext variant below sits in the same folder.
        /// </summary>
        private static readonly string DigestFilePath = @"Evritra\Udc\plugin-data\46C44A27-EAAD-4593-9AA0-8FA0F87BF955\digestv2.json.signed";
        private static readonly string PlaintextDigestFilePath = @"Evritra\Udc\plugin-data\46C44A27-EAAD-4593-9AA0-8FA0F87BF955\digestv2.json";
        private readonly string DownloadedDigestPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), DigestFilePath);
        private readonly string PlaintextDownloadedDigestPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), PlaintextDigestFilePath);
        private readonly string RegistryPath = @"SOFTWARE\Evritra\UDC\Plugins\MessagingPlugin";
        private readonly string MessageDigestStatusKey = @"IsMessageDigestDownloadSuccess";
        private PluginHostInvokerV1 _pluginHost;
        /// <summary>
        /// Set true when a digest file was read, false when none was found.
        /// </summary>
        private bool _isDownloadedDigest;
        /// <summary>
        /// Empty until Init prefixes RegistryPath with the current user's SID.
        /// </summary>
        private string _userRegistryPath = $@"";
        private Retry _retry;
        private MessageDigestReader _messageDigestReader;
        /// <summary>
        /// Public because DigestManager.HandleNetworkChange reads and clears it after a download
        /// was put off for lack of connection.
        /// </summary>
        public bool _downloadOnNetworkConnect;

        /// <summary>
        /// Initializes the downloadedDigest class
        /// </summary>
        /// <param name="host"></param>
        public DownloadedMessageDigestHandler(PluginHostInvokerV1 host)
        {
            this._pluginHost = host;
            this._isDownloadedDigest = false;
            this._downloadOnNetworkConnect = false;
            this._retry = new Retry(this._pluginHost, this);
            // The check method is handed to Retry as its download callback; RetryNow itself calls
            // the method through its handler reference.
            this._retry.downloadCallBack = CheckEtagNGetDigestNSaveIfValid;
        }

        /// <summary>
        /// Returns the thread's UI culture name, such as "en-US", and falls back to "en" only if
        /// reading it throws.
        /// </summary>
        public virtual string GetCurrentLanguageCulture()
        {
            string culture = "en"; // default to en if we're unable to get default language for the thread
            try
            {
                culture = Thread.CurrentThread.CurrentUICulture.Name;
            }
            catch (System.Exception e)
            {
                this._pluginHost.LogMessage(LogSeverity.Error, "Exception while getting current culture: " + e.Message);
            }
            return culture;
        }

        /// <summary>
        /// With RetryInfo.None, the host is contacted only when no timestamp is stored or the
        /// configured interval has passed; retries always contact it. When skipped, or when the
        /// reply cannot be parsed, the status is returned with every flag false.
        /// </summary>
        public async Task<MessageDigestResultStatus> CheckEtagNGetDigestNSaveIfValid(DigestConfig digestDetails, RetryInfo retryInfo, TelemetryUtils telemetryUtils)
        {
            //check whether frequency is elapsed
            string messageDigestLastChecked = GetLastMessageDigestTimeStamp();
            MessageDigestResultStatus resultStatus = new MessageDigestResultStatus();
            bool checkFrequencyElapsed = false;
            if (retryInfo == RetryInfo.None)
            {
                if (!string.IsNullOrEmpty(messageDigestLastChecked))
                {
                    // Parses the value SetLastMessageDigestTimeStamp stored in "s" format. A
                    // malformed value throws out of this method to the caller's catch.
                    DateTime lastCheckedTime = DateTime.Parse(messageDigestLastChecked);
                    TimeSpan checkFrequency = TimeSpan.Zero;
                    try
                    {
                        // checkFrequency is an ISO 8601 duration such as "PT12H". An unparsable
                        // value falls back to "P1D", one day.
                        checkFrequency = XmlConvert.ToTimeSpan(digestDetails.checkFrequency);
                    }
                    catch (Exception ex)
                    {
                        this._pluginHost.LogMessage(LogSeverity.Debug, "Exception while converting checkFrequency to timeSpan set to default value " + ex?.ToString());
                        checkFrequency = XmlConvert.ToTimeSpan("P1D");
                    }

                    // Not -1 means now is at or after last check plus interval. For example, last
                    // check at 08:00 with PT12H proceeds from 20:00 on.
                    if (DateTime.Now.CompareTo(lastCheckedTime.Add(checkFrequency)) != -1)
                    {
                        checkFrequencyElapsed = true;
                    }
                }
                else
                {
                    checkFrequencyElapsed = true;
                }
            }
            if (checkFrequencyElapsed == true || retryInfo != RetryInfo.None)
            {
                this._pluginHost.LogMessage(LogSeverity.Debug, "Handle CheckEtagNGetDigestNSaveIfValid command checkFrequencyElapsed: " + checkFrequencyElapsed.ToString());
                //if elapsed, check etag & download digest if required.
                CheckEtagNGetDigestNSaveIfValidData data = new CheckEtagNGetDigestNSaveIfValidData()
                {
                    fullUrl = digestDetails.digestUrlv2,
                    contentPublicKeys = digestDetails.publicKeys,
                    lang = Utils.Utils.GetCurrentParentLanguageCulture().ToLower(),
                    format = "jwt",
                    isEtagNeeded = (retryInfo == RetryInfo.Download) ? false : true
                };

                string countryCode = "";
                // The country code stays empty if the cache has none, and is sent lowercased as
                // geo.
                Utils.Utils.GetCountryCodeFromUdcCache(ref countryCode);
                data.geo = countryCode.ToLower();
                var result = JsonConvert.DeserializeObject<Udc.ClientBroker.Dotnet.Result>(this._pluginHost.Send("CheckEtagNGetDigestNSaveIfValid", JsonConvert.SerializeObject(data)));
                // The broker result wraps the command reply as a JSON string in response.data,
                // which is deserialised a second time here.
                CheckEtagNGetDigestNSaveIfValidCommandResponse checkEtagNGetDigestNSaveIfValidCommandResponse = JsonConvert.DeserializeObject<CheckEtagNGetDigestNSaveIfValidCommandResponse>(result.cppCliMessage.response.data);
                if (checkEtagNGetDigestNSaveIfValidCommandResponse != null)
                {
                    this._pluginHost.LogMessage(LogSeverity.Debug, "etag has changed " + checkEtagNGetDigestNSaveIfValidCommandResponse.etagChanged.ToString());
                    // A missing or non-numeric code leaves 0, which fails every 2xx test below.
                    int.TryParse(checkEtagNGetDigestNSaveIfValidCommandResponse.httpResponseCode, out var httpResponseCode);
                    int.TryParse(checkEtagNGetDigestNSaveIfValidCommandResponse.httpEtagResponseCode, out var httpEtagResponseCode);
                    this._pluginHost.LogMessage(LogSeverity.Debug, "Response codes" + httpResponseCode.ToString() + " " + httpEtagResponseCode.ToString());
                    // A 404 on either request sends the digest-not-available telemetry,
                    // independent of the status set below.
                    if (httpResponseCode == 404 || httpEtagResponseCode == 404)
                    {
                        if (telemetryUtils != null)
                        {
                            telemetryUtils.LogDigestNotAvailableTelemetry(_pluginHost);
                        }
                    }
                    // An etag change or any retry records the outcome. Example: a first call sees
                    // an etag change, HTTP "500" and etag 200. Download success is then false, no
                    // timestamp is written, and needToRetry is true, so the caller starts a
                    // Download retry.
                    if (checkEtagNGetDigestNSaveIfValidCommandResponse.etagChanged == true || retryInfo != RetryInfo.None)
                    {
                        // An empty HTTP code means no download happened, so the registry and
                        // download flags are left untouched.
                        if (!string.IsNullOrEmpty(checkEtagNGetDigestNSaveIfValidCommandResponse.httpResponseCode))
                        {
                            bool messageDownloadedStatus = httpResponseCode >= 200 && httpResponseCode < 300;
                            SetLastMessageDigestTimeStamp(messageDownloadedStatus);
                            resultStatus.isMessageDownloadedSuccess = messageDownloadedStatus;
                            resultStatus.needToUpdateMessageDigest = true;
                            resultStatus.isMessageDigestSigned = checkEtagNGetDigestNSaveIfValidCommandResponse.isMessageDigestSigned;
                        }
                        // A Download retry counts as etag success because it did not ask for an
                        // etag.
                        resultStatus.isEtagSuccess = retryInfo == RetryInfo.Download || (httpEtagResponseCode >= 200 && httpEtagResponseCode < 300);
                        // Retries never ask for another retry, which keeps RetryNow from being
                        // nested.
                        resultStatus.needToRetry = retryInfo == RetryInfo.None;
                    }
                    else
                    {
                        // With an unchanged etag, any etag code outside 200–299, including 0 from
                        // an unparsable value, marks the step failed and asks for a retry.
                        resultStatus.isEtagSuccess = httpEtagResponseCode >= 200 && httpEtagResponseCode < 300;
                        resultStatus.needToRetry = !resultStatus.isEtagSuccess;
                    }
                }
                else
                {
                    this._pluginHost.LogMessage(LogSeverity.Debug, "checkEtagNGetDigestNSaveIfValidCommandResponse is null ");
                }
            }
            else
            {
                this._pluginHost.LogMessage(LogSeverity.Debug, "messsage is not updated checkFrequencyElapsed:" + checkFrequencyElapsed.ToString() + " retryInfo:" + retryInfo.ToString());
            }
            return resultStatus;
        }

        /// <summary>
        /// Every flag starts false; CheckEtagNGetDigestNSaveIfValid sets only those its branch
        /// reaches.
        /// </summary>
        public class MessageDigestResultStatus
        {
            public bool isEtagSuccess;
            public bool isMessageDownloadedSuccess;
            public bool needToRetry;
            public bool needToUpdateMessageDigest;
            public bool isMessageDigestSigned;
        }

        /// <summary>
        /// Repeats the check after waits of 1, 2 and 4 minutes, up to seven minutes in total. Each
        /// attempt blocks the calling thread while holding the lock. It stops at the first success
        /// of the kind being retried and otherwise returns the status of the last attempt.
        /// </summary>
        private class Retry
        {
            public Func<string, Task<ValueTuple<string, bool>>> etagCallback { get; set; }
            public Func<DigestConfig, RetryInfo, TelemetryUtils, Task<MessageDigestResultStatus>> downloadCallBack { get; set; }
            /// <summary>
            /// Delays in minutes, converted with millisecondsInAMinute.
            /// </summary>
            private readonly int[] retries = { 1, 2, 4 };
            private readonly int millisecondsInAMinute = 1000 * 60;
            private bool _isRetryInProgress = false;
            private PluginHostInvokerV1 _pluginHost;
            private DownloadedMessageDigestHandler _downloadedMessageDigestHandler;
            private object _lockObj = new object();

            public Retry(PluginHostInvokerV1 pluginHost, DownloadedMessageDigestHandler downloadedMessageDigestHandler)
            {
                this._pluginHost = pluginHost;
                this._downloadedMessageDigestHandler = downloadedMessageDigestHandler;
            }

            /// <summary>
            /// Retries the digest download on failure
            /// </summary>
            public async Task<MessageDigestResultStatus> RetryNow(DigestConfig digestDetails, RetryInfo retryInfo, TelemetryUtils telemetryUtils)
            {

                lock (this._lockObj)
                {
                    MessageDigestResultStatus resultStatus = new MessageDigestResultStatus();
                    foreach (int retryTime in this.retries)
                    {
                        // Read by HandleDownloadOfDigest so it does not start a second retry cycle
                        // while this one runs.
                        this._isRetryInProgress = true;
                        Thread.Sleep(retryTime * this.millisecondsInAMinute);
                        this._pluginHost.LogMessage(LogSeverity.Debug, "Retry times for download of the messageDigest :" + retryTime.ToString());
                        // Task.Run(...).Result waits synchronously, because this code runs inside
                        // a lock, where await is not allowed.
                        resultStatus = Task.Run(() => this._downloadedMessageDigestHandler.CheckEtagNGetDigestNSaveIfValid(digestDetails, retryInfo, telemetryUtils)).Result;
                        // An Etag retry succeeds on a 2xx etag response; a Download retry succeeds
                        // only when the digest content was fetched with a 2xx code.
                        if ((retryInfo == RetryInfo.Etag && resultStatus.isEtagSuccess == true) || (retryInfo == RetryInfo.Download && resultStatus.isMessageDownloadedSuccess))
                        {
                            this._pluginHost.LogMessage(LogSeverity.Debug, "Retry succeeded to download messageDigest. stop retrying :");
                            this._isRetryInProgress = false;
                            return resultStatus;
                        }
                    }
                    this._pluginHost.LogMessage(LogSeverity.Debug, "Retry limit exceded to download messageDigest. stop retrying :");
                    this._isRetryInProgress = false;
                    return resultStatus;
                }
            }

            public bool IsRetryInProgress()
            {
                lock (this._lockObj)
                {
                    return this._isRetryInProgress;
                }
            }
        }

        /// <summary>
        /// None is the first scheduled attempt, Etag retries a failed etag request, and Download
        /// retries a failed content download after a good etag.
        /// </summary>
        public enum RetryInfo
        {
            None,
            Etag,
            Download
        };

        public void Init()
        {
            _pluginHost.LogMessage(LogSeverity.Debug, " Handle download digest Init");
            // Reading the digest file needs no registry access, so loading it before the user path
            // is set is fine.
            this.LoadDownloadedDigest();
            WindowsIdentity currentIdentity = WindowsIdentity.GetCurrent();
            // Values go under HKEY_USERS\<SID>\ followed by RegistryPath, for the identity the
            // process runs as.
            this._userRegistryPath = $@"{UserIdentity.GetSid(currentIdentity)}\{this.RegistryPath}";
        }

        public MessageDigestReader GetDigestReader()
        {
            return _messageDigestReader;
        }
        /// <summary>
        /// Always writes the success flag as DWORD 1 or 0, but refreshes the timestamp only on
        /// success. A failed download therefore leaves the last good time in place and does not
        /// delay the next check. Errors are logged, and the key is closed in every case.
        /// </summary>
        public void SetLastMessageDigestTimeStamp(bool messageDigestDownloadStatus)
        {
            RegistryKey key = null;
            try
            {
                string regPath = this._userRegistryPath + @"\MessageDigestStatus\";
                // The path is created first so that OpenSubKey does not return null on the first
                // run for this user.
                RegistryMonitorClass.CreateRegPathIfDoesNotExists(Registry.Users.Name, regPath);
                key = Registry.Users.OpenSubKey(regPath, true);
                if (key != null)
                {
                    _pluginHost.LogMessage(LogSeverity.Debug, "Recording MessageDigestStatusKey for " + regPath);
                    int value = messageDigestDownloadStatus ? 1 : 0;
                    key.SetValue(this.MessageDigestStatusKey, value, RegistryValueKind.DWord);
                    if (messageDigestDownloadStatus)
                        key.SetValue("LastMessageDigestTimeStamp", DateTime.Now.ToString("s", CultureInfo.InvariantCulture), RegistryValueKind.String);
                }
            }
            catch (System.Exception e)
            {
                this._pluginHost.LogMessage(LogSeverity.Debug, "Exception while recording MessageDigestStatusKey " + e?.ToString());
            }
            finally
            {
                if (key != null)
                {
                    key.Close();
                }
            }
        }

        /// <summary>
        /// Returns "" when the key or value is missing or reading fails, which the check method
        /// treats as an interval that has already passed.
        /// </summary>
        public string GetLastMessageDigestTimeStamp()
        {
            RegistryKey key = null;
            string lastMessageDigestTimestamp = "";
            try
            {
                string regPath = this._userRegistryPath + @"\MessageDigestStatus\";
                key = Registry.Users.OpenSubKey(regPath, true);
                if (key != null)
                {
                    lastMessageDigestTimestamp = key.GetValue("LastMessageDigestTimeStamp", "") as string;
                    this._pluginHost.LogMessage(LogSeverity.Debug, " LastMessageDigestTimeStamp for " + regPath + " is " + lastMessageDigestTimestamp);
                }
            }
            catch (System.Exception e)
            {
                this._pluginHost.LogMessage(LogSeverity.Debug, "Exception while getting LastEtagCheckTime " + e?.ToString());
            }
            finally
            {
                if (key != null)
                {
                    key.Close();
                }
            }
            return lastMessageDigestTimestamp;
        }

        /// <summary>
        /// Accepts only an absolute https URL whose host ends with the fixed suffix. Because the
        /// suffix starts with a dot, the bare suffix without a subdomain does not match.
        /// </summary>
        private bool ValidateDigestUrl(string digestUrl)
        {
            bool isSecuredSchemaInUrl = false;
            bool isDigestUrlFromEvritraDomain = false;

            PluginHostSingleton.LogDebug("Validating url digestUrl: " + digestUrl, "ValidateDigestUrl");
            if (!string.IsNullOrEmpty(digestUrl) && Uri.TryCreate(digestUrl, UriKind.Absolute, out Uri parsedDigestUrl))
            {
                isDigestUrlFromEvritraDomain = parsedDigestUrl.Host.EndsWith(".digest-host.example", StringComparison.OrdinalIgnoreCase);
                isSecuredSchemaInUrl = string.Equals(parsedDigestUrl.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
            }
            PluginHostSingleton.LogDebug(string.Format("ValidateDigestUrl for: {0} isEvritraDomain: {1} isSecuredUrl: {2}", digestUrl, isDigestUrlFromEvritraDomain, isSecuredSchemaInUrl), "ValidateDigestUrl");
            return isDigestUrlFromEvritraDomain && isSecuredSchemaInUrl;
        }
        /// <summary>
        /// Returns true only when a signed digest was downloaded in this call and the reader was
        /// reloaded. When the plaintext setting is on and that file exists, it returns true without
        /// contacting the network. When offline, it flags the download for later, reloads whatever
        /// is on disk and returns false. Exceptions are logged and yield false.
        /// </summary>
        public bool HandleDownloadOfDigest(DigestConfig digestDetails, TelemetryUtils telemetryUtils)
        {
            bool downloadedDigestStatus = false;
            lock (this._downloadLockObj)
            {
                this._pluginHost.LogMessage(LogSeverity.Debug, "Handle download of digest");
                try
                {
                    if (CustomSettingsHelper.ShouldUsePlaintextMessageDigest() &&
                        FileWrapper.GetInstance().Exists(PlaintextDownloadedDigestPath))
                    {
                        PluginHostSingleton.LogDebug("custom settings to use plaintext digest is enabled, so skip download of digest", nameof(HandleDownloadOfDigest));
                        return true;
                    }

                    if (!InternetConnectionChecker.IsConnectedToInternet())
                    {
                        this._downloadOnNetworkConnect = true;
                        HandleMessageDigestChange();
                        return downloadedDigestStatus;
                    }
                    // An invalid URL or an empty key list skips the download entirely and returns
                    // false.
                    if (digestDetails != null && ValidateDigestUrl(digestDetails.digestUrlv2) && digestDetails.publicKeys.Count != 0)
                    {
                        this._pluginHost.LogMessage(LogSeverity.Debug, " called  CheckEtagNGetDigestNSaveIfValid command");
                        MessageDigestResultStatus resultStatus = Task.Run(() => CheckEtagNGetDigestNSaveIfValid(digestDetails, RetryInfo.None, telemetryUtils)).Result;
                        this._pluginHost.LogMessage(LogSeverity.Debug, "CheckEtagNGetDigestNSaveIfValid command result:" + downloadedDigestStatus.ToString());
                        // A retry cycle starts only when the first check asked for one, the
                        // content was not fetched, and no other cycle is running. It retries the
                        // etag when that failed, and the download otherwise.
                        if (resultStatus.needToRetry == true && resultStatus.isMessageDownloadedSuccess == false && this._retry.IsRetryInProgress() == false)
                        {
                            RetryInfo retryInfo = RetryInfo.Download;

                            if (resultStatus.isEtagSuccess == false)
                            {
                                retryInfo = RetryInfo.Etag;
                            }
                            resultStatus = Task.Run(() => this._retry.RetryNow(digestDetails, retryInfo, telemetryUtils)).Result;
                        }
                        if (resultStatus.needToUpdateMessageDigest == true)
                        {
                            this._pluginHost.LogMessage(LogSeverity.Debug, "CheckEtagNGetDigestNSaveIfValid result with isMessageDownloadedSuccess:" + resultStatus.isMessageDownloadedSuccess.ToString() + " and isMessageDigestSigned:" + resultStatus.isMessageDigestSigned.ToString());
                        }
                        else
                        {
                            this._pluginHost.LogMessage(LogSeverity.Debug, "CheckEtagNGetDigestNSaveIfValid needToUpdateMessageDigest is false");
                        }

                        // An unsigned download, even a successful one, is not loaded into the
                        // reader here.
                        downloadedDigestStatus = resultStatus.isMessageDownloadedSuccess && resultStatus.isMessageDigestSigned;
                        if (downloadedDigestStatus == true)
                        {
                            HandleMessageDigestChange();
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    this._pluginHost.LogMessage(LogSeverity.Error, "Exception occured during download of digest " + ex.Message);
                }
            }
            return downloadedDigestStatus;
        }
        /// <summary>
        /// Reloads the reader from whatever digest file is on disk. An existing reader is updated
        /// in place, so callers holding the object from GetDigestReader see the new content. When
        /// no file can be read, the current reader, or none, is kept unchanged.
        /// </summary>
        public void HandleMessageDigestChange()
        {
            try
            {
                this._pluginHost.LogMessage(LogSeverity.Debug, " HandleMessageDigestChange: Enter");

                string messageDigest = this.GetDownloadedMessageDigest();
                if (messageDigest == null)
                {
                    this._pluginHost.LogMessage(LogSeverity.Debug, " HandleMessageDigestChange: Downloaded digest doesnot exists, continue with cached or empty digest");
                    this._isDownloadedDigest = false;
                }
                if (messageDigest != null)
                {
                    if (this._messageDigestReader != null)
                    {
                        this._messageDigestReader.UpdateDigestObj(messageDigest);
                    }
                    else
                    {
						this._pluginHost.LogMessage(LogSeverity.Debug, " digest object is not set in Init, create now ");
                        this._messageDigestReader = new MessageDigestReader(this._pluginHost, messageDigest);
                    }
                }
                else
                {
                    this._pluginHost.LogMessage(LogSeverity.Debug, " Digest file is empty ");
                }
            }
            catch (System.Exception e)
            {
                this._pluginHost.LogMessage(LogSeverity.Error, "exception occured : " + e?.Message);
            }
        }

        /// <summary>
        /// Prefers the plaintext file when the setting is on and it exists; otherwise it decodes
        /// the signed file's token. Parsing through JObject re-serialises the JSON and throws on
        /// malformed content, which yields null. It also returns null when neither file exists.
        /// </summary>
        public string GetDownloadedMessageDigest()
        {
            this._pluginHost.LogMessage(LogSeverity.Debug, " GetDownloadedMessageDigest: Enter");
            try
            {
                CustomSettingsHelper._pluginHost = _pluginHost;
                var fileWrapper = FileWrapper.GetInstance();
                lock (this._loadMessageDigestFileLockObj)
                {
                    if (CustomSettingsHelper.ShouldUsePlaintextMessageDigest() &&
                        fileWrapper.Exists(PlaintextDownloadedDigestPath))
                    {
                        string messageDigest = fileWrapper.ReadAllText(PlaintextDownloadedDigestPath);
                        this._isDownloadedDigest = true;
                        return messageDigest;
                    }
                    else if (fileWrapper.Exists(DownloadedDigestPath))
                    {
                        string downloadedDigest = fileWrapper.ReadAllText(DownloadedDigestPath);
                        this._pluginHost.LogMessage(LogSeverity.Debug, " validation of digest success");
                        string messageDigest = JObject.Parse(Decoder.DecodeToken(downloadedDigest)).ToString();
                        this._pluginHost.LogMessage(LogSeverity.Debug, " Decoded token success");
                        this._isDownloadedDigest = true;
                        return messageDigest;
                    }
                }
            }
            catch (System.Exception e)
            {
                this._pluginHost.LogMessage(LogSeverity.Error, "Exception occured getting the digest : " + e?.Message);
            }
            return null;
        }
        /// <summary>
        /// Used by Init and does the same create-or-update as HandleMessageDigestChange. It has no
        /// catch of its own, leaving file errors to GetDownloadedMessageDigest, which returns null.
        /// </summary>
        public void LoadDownloadedDigest()
        {
            string messageDigest = this.GetDownloadedMessageDigest();
            if (messageDigest != null)
            {
                if (this._messageDigestReader != null)
                {
                    this._messageDigestReader.UpdateDigestObj(messageDigest);
                }
                else
                {
                    this._messageDigestReader = new MessageDigestReader(this._pluginHost, messageDigest);
                }
            }
        }
    }
}
