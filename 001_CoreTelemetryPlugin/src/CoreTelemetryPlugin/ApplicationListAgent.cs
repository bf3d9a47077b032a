/*
 * Collects the installed applications from the registry's Uninstall keys, saves them as an
 * indented JSON file with a metadata file holding its SHA-256 hash, and posts them through the
 * host's InvokeHttp command or logs them as an AppInfo attributes event. The reporting timer set
 * by configSettings and the other upload triggers go through tryUploadApplicationListOnThread. It
 * waits on a background thread for initialization, then uploads under a lock, or marks the upload
 * for the reconnect when isNetworkConnected is false. Each successful upload stores its time in
 * appSyncTime.json, which configSettings reads to schedule the next upload from it.
 */
using CoreTelemetryPlugin.Telemetry;
using Evritra.PluginUtilities;
using Evritra.Udc.ClientBroker.Dotnet;
using Evritra.Udc.TelemetrySdk;
using Evritra.Udc.TelemetrySdk.datasets;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PluginUtilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml;

namespace CoreTelemetryPlugin
{
    /// <summary>
    /// The installed-application list: read from the registry's Uninstall keys, written to the
    /// list file (appList.json and its hash), uploaded to the server through the host, and logged
    /// as AppInfo attributes telemetry when the config has that dataset. Uploads happen on a new
    /// registration, on reconnect when one is pending, on an MQTT request and on the config's
    /// reporting frequency.
    /// </summary>
    public class ApplicationListAgent
    {
        /// <summary>
        /// These four flags are public and static, so every instance and every caller in the
        /// process reads and writes the same values; UploadApplicationList clears this one and
        /// isMqttRequest after a successful upload.
        /// </summary>
        public static bool isNewRegisteration = false;
        /// <summary>
        /// Set whenever an upload could not happen (no network) or failed, so that a later
        /// reconnect knows one is owed.
        /// </summary>
        public static bool uploadAppListOnReconnect = false;
        /// <summary>
        /// Read under _uploadLock by the upload thread; when false the upload is deferred rather
        /// than attempted.
        /// </summary>
        public static bool isNetworkConnected = false;
        public static bool isMqttRequest = false;

        /// <summary>
        /// Both the package type a policy must allow and the applicationType stamped on every
        /// registry entry.
        /// </summary>
        private const string LegacyPackageType = "windows-legacy";
        private const string AppInfoDatasetName = "AppInfoAttributes";
        private const string UploadRelativeUrl = "v1/device/applications";
        /// <summary>
        /// Read under both LocalMachine and CurrentUser, so up to four locations are scanned; the
        /// WOW6432Node key holds 32-bit entries on 64-bit Windows.
        /// </summary>
        private static readonly string[] UninstallKeys =
        {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
        };

        private readonly PluginHostInvokerV1 _pluginHost;
        private readonly ManualResetEvent _initializationDone;
        private readonly ManualResetEvent _stopEvent;
        /// <summary>
        /// Serializes uploads, since each trigger starts its own thread and two uploads could
        /// otherwise write the same files at once.
        /// </summary>
        private readonly object _uploadLock = new object();
        private readonly EventDataLoggingProvider _loggingProvider = new EventDataLoggingProvider();
        /// <summary>
        /// Replaced on every configSettings call and disposed by Stop; null while no reporting
        /// policy applies.
        /// </summary>
        private Timer _reportingTimer;

        public ApplicationListAgent(PluginHostInvokerV1 pluginHost, ManualResetEvent initializationDone, ref ManualResetEvent stopEvent)
        {
            _pluginHost = pluginHost;
            _initializationDone = initializationDone;
            _stopEvent = stopEvent;
        }

        /// <summary>The plug-in's own folder for the list files of this context's user.</summary>
        private static string DataFolder => Path.Combine(Environment.GetFolderPath(
            Evritra.CoreTelemetryPlugin.CoreTelemetryPlugin.IsSystemUser() ? Environment.SpecialFolder.CommonApplicationData : Environment.SpecialFolder.LocalApplicationData),
            "Evritra", "UDC", "Plugins", "CoreTelemetryPlugin");

        private static string SyncTimeFile => Path.Combine(DataFolder, "appSyncTime.json");

        /// <summary>
        /// Asks the host for its status; the registration and network states come back as
        /// registerUDCStatusUpdate and networkUDCStatusUpdate notifications.
        /// </summary>
        public void getRegiterAndNetworkStatus()
        {
            // The reply is not used here; the states arrive later as notifications.
            _pluginHost.Send("Get-UdcStatus", "");
        }

        /// <summary>
        /// When the config's telemetry policy holds the enabled AppInfo attributes dataset, logs the
        /// application list as its telemetry once per syncEP_frequency and returns true; false when
        /// the dataset is absent, disabled or not applicable.
        /// </summary>
        public bool isAppInfoAttributesTelemetryPresentAndLogged(string configPolicy)
        {
            try
            {
                // The dataset is matched by name, ignoring case; a config without udc_config,
                // telemetry_policy or a datasets array yields null and returns false, and
                // unparseable JSON lands in the catch.
                var datasetObject = (JObject.Parse(configPolicy)["udc_config"]?["telemetry_policy"]?["datasets"] as JArray)?
                    .OfType<JObject>().FirstOrDefault(d => string.Equals(d["dataset_name"]?.ToString(), AppInfoDatasetName, StringComparison.OrdinalIgnoreCase));
                if (datasetObject == null)
                {
                    return false;
                }
                var dataset = datasetObject.ToObject<AppInfoTelemetryDataset>();
                // A missing or malformed dataset id throws here and the method returns false from
                // the catch.
                Guid datasetId = Guid.Parse(dataset.datasetId);
                if (!ConfigUtility.IsDatasetEnabledInConfig(configPolicy, datasetId, _pluginHost))
                {
                    return false;
                }

                // An empty frequency becomes zero, so the age test below never holds and the list
                // is logged on every call; otherwise it is an XML duration such as "PT1H".
                TimeSpan frequency = string.IsNullOrEmpty(dataset.frequency) ? TimeSpan.Zero : XmlConvert.ToTimeSpan(dataset.frequency);
                ItemEvent last = EventDataLogging.NewEventDataLogging().GetLastItemEvent(datasetId, SourceType.Evritra);
                // Example: frequency PT1H and the last event logged 20 minutes ago gives 20 min <
                // 1 h, so nothing is logged and true is still returned.
                if (last != null && DateTime.Now - last.ItemTime < frequency)
                {
                    _pluginHost.LogMessage(LogSeverity.Debug, $"{MethodBase.GetCurrentMethod().Name}:: AppInfo attributes already logged at {last.ItemTime:o}");
                    return true;
                }

                // An unsupported package type still logs an event, just with an empty Applications
                // list.
                List<AppDetails> apps = IsPackageTypeSupported(dataset.datasetSettings?.PackageTypes) ? GetInstalledApplications() : new List<AppDetails>();
                DateTime now = DateTime.Now;
                var itemEvent = new ItemEvent
                {
                    DatasetId = datasetId,
                    DatasetName = dataset.datasetName,
                    SourceComponent = "UDC/AppInfoAttributes",
                    SchemaVer = "2.0",
                    ItemTime = new DateTime(now.Ticks - (now.Ticks % TimeSpan.TicksPerSecond), now.Kind),
                    ItemName = "AppInfoAttributesEvent",
                    ItemId = datasetId,
                    Source = Evritra.CoreTelemetryPlugin.CoreTelemetryPlugin.CoreTelemetryPluginId,
                    ItemData = new Dictionary<string, object> { ["Applications"] = apps }
                };
                _loggingProvider.LogEvent(itemEvent);
                _pluginHost.LogMessage(LogSeverity.Info, $"{MethodBase.GetCurrentMethod().Name}:: AppInfo attributes logged ({apps.Count} applications)");
                return true;
            }
            catch (Exception ex)
            {
                _pluginHost.LogMessage(LogSeverity.Error, $"{MethodBase.GetCurrentMethod().Name}::exception thrown : {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Applies the plug-in's app reporting policy (app_settings, app_policy.app_reporting):
        /// uploads every frequency, counted from the last upload, when its packageTypes are empty
        /// or hold windows-legacy.
        /// </summary>
        public void configSettings(string configPolicy)
        {
            try
            {
                // Disposing the previous timer first keeps a reapplied config from leaving two
                // schedules running.
                _reportingTimer?.Dispose();
                _reportingTimer = null;

                AppSetting appSetting = ConfigUtility.GetAppSettingsFromConfig(
                    Evritra.CoreTelemetryPlugin.CoreTelemetryPlugin.CoreTelemetryPluginId.ToString(), _pluginHost, configPolicy);
                AppReporting reporting = appSetting?.Settings?.appPolicy?.appReporting;
                // Without a frequency no timer is armed, so periodic uploads stop until a later
                // config sets one.
                if (reporting == null || string.IsNullOrEmpty(reporting.frequency))
                {
                    _pluginHost.LogMessage(LogSeverity.Info, $"{MethodBase.GetCurrentMethod().Name}:: no app reporting policy");
                    return;
                }
                if (!IsPackageTypeSupported(reporting.packageTypes))
                {
                    _pluginHost.LogMessage(LogSeverity.Info, $"{MethodBase.GetCurrentMethod().Name}:: packageTypes {string.Join(",", reporting.packageTypes)} not supported");
                    return;
                }

                // An invalid duration string throws and is logged by the catch, leaving no timer.
                TimeSpan frequency = XmlConvert.ToTimeSpan(reporting.frequency);
                // Counts from the last successful upload: last sync 10:00, frequency PT6H, now
                // 13:00 gives a first due time of 3 h.
                TimeSpan due = ReadSyncTime() + frequency - DateTime.Now;
                // A never-synced device reads DateTime.MinValue, making due hugely negative; it
                // and any overdue schedule are clamped to zero so the first upload starts at once.
                if (due < TimeSpan.Zero)
                {
                    due = TimeSpan.Zero;
                }
                // Each tick only starts an upload thread, so a slow upload does not hold up the
                // timer.
                _reportingTimer = new Timer(_ => tryUploadApplicationListOnThread(), null, due, frequency);
                _pluginHost.LogMessage(LogSeverity.Info, $"{MethodBase.GetCurrentMethod().Name}:: app list upload every {frequency}, next in {due}");
            }
            catch (Exception ex)
            {
                _pluginHost.LogMessage(LogSeverity.Error, $"{MethodBase.GetCurrentMethod().Name}::exception thrown : {ex.Message}");
            }
        }

        /// <summary>
        /// SaveAppListToFile: writes the list file into the folder named by data (the plug-in's
        /// folder when empty).
        /// </summary>
        public void generateAppListFile(string data)
        {
            try
            {
                // A blank argument falls back to the plug-in's own data folder; otherwise the
                // trimmed text is the target folder.
                string folder = string.IsNullOrWhiteSpace(data) ? DataFolder : data.Trim();
                WriteAppListFile(folder, CreateApplicationList());
            }
            catch (Exception ex)
            {
                _pluginHost.LogMessage(LogSeverity.Error, $"{MethodBase.GetCurrentMethod().Name}::exception thrown : {ex.Message}");
            }
        }

        /// <summary>
        /// Uploads on a thread of its own once Init is done; without a network the upload waits
        /// for the reconnect.
        /// </summary>
        public void tryUploadApplicationListOnThread()
        {
            var thread = new Thread(() =>
            {
                // WaitAny returns 0 only when initialization is signalled (it reports the lowest
                // signalled index, so initialization wins if both are set); a stop signalled first
                // ends the thread without uploading.
                if (WaitHandle.WaitAny(new WaitHandle[] { _initializationDone, _stopEvent }) != 0)
                {
                    return;
                }
                lock (_uploadLock)
                {
                    // The flag is checked inside the lock so the decision and the upload cannot
                    // interleave with another upload thread.
                    if (!isNetworkConnected)
                    {
                        uploadAppListOnReconnect = true;
                        _pluginHost.LogMessage(LogSeverity.Info, "tryUploadApplicationList:: network disconnected - upload on reconnect");
                        return;
                    }
                    UploadApplicationList();
                }
            });
            // A background thread does not keep the process alive if the plug-in shuts down
            // mid-upload.
            thread.IsBackground = true;
            thread.Start();
        }

        public void Stop()
        {
            _reportingTimer?.Dispose();
            _reportingTimer = null;
        }

        private void UploadApplicationList()
        {
            try
            {
                ApplicatinDetailsList list = CreateApplicationList();
                // The local file is rewritten before the upload, so it reflects the latest scan
                // even when the upload fails.
                WriteAppListFile(DataFolder, list);
                var request = new InvokeHttpData
                {
                    relativeUrl = UploadRelativeUrl,
                    httpMethod = "POST",
                    headers = new Dictionary<string, string> { ["Content-Type"] = "application/json" },
                    payload = JsonConvert.SerializeObject(list)
                };
                // The host returns a JSON Result; a null result is treated like a failure.
                var result = JsonConvert.DeserializeObject<Result>(_pluginHost.Send("InvokeHttp", JsonConvert.SerializeObject(request)));
                if (result != null && result.isSuccess)
                {
                    isNewRegisteration = false;
                    isMqttRequest = false;
                    // This time is what ReadSyncTime returns and what configSettings counts the
                    // next upload from.
                    File.WriteAllText(SyncTimeFile, JsonConvert.SerializeObject(new AppSyncTime { dateTime = DateTime.Now }));
                    _pluginHost.LogMessage(LogSeverity.Info, $"{MethodBase.GetCurrentMethod().Name}:: uploaded {list.AppDetailsList.Count} applications");
                }
                else
                {
                    // A failed upload is owed again on reconnect; the sync time is left unchanged
                    // so the schedule still counts from the last success.
                    uploadAppListOnReconnect = true;
                    _pluginHost.LogMessage(LogSeverity.Error, $"{MethodBase.GetCurrentMethod().Name}:: upload failed: {result?.cppCliMessage?.errorCode?.errorMessage} - retried on reconnect");
                }
            }
            catch (Exception ex)
            {
                _pluginHost.LogMessage(LogSeverity.Error, $"{MethodBase.GetCurrentMethod().Name}::exception thrown : {ex.Message}");
            }
        }

        private static DateTime ReadSyncTime()
        {
            try
            {
                // A missing file, unreadable JSON or a null deserialization (whose dateTime access
                // throws) all end as DateTime.MinValue, meaning never synced.
                return File.Exists(SyncTimeFile) ? JsonConvert.DeserializeObject<AppSyncTime>(File.ReadAllText(SyncTimeFile)).dateTime : DateTime.MinValue;
            }
            catch (Exception)
            {
                return DateTime.MinValue;
            }
        }

        private static bool IsPackageTypeSupported(List<string> packageTypes)
        {
            // No types or an empty list means everything is allowed; otherwise entries are trimmed
            // and compared ignoring case, so [" Windows-Legacy "] passes and ["msix"] does not.
            return packageTypes == null || packageTypes.Count == 0 ||
                   packageTypes.Any(t => string.Equals(t?.Trim(), LegacyPackageType, StringComparison.OrdinalIgnoreCase));
        }

        private void WriteAppListFile(string folder, ApplicatinDetailsList list)
        {
            // CreateDirectory does nothing when the folder exists, so repeated writes are
            // harmless.
            Directory.CreateDirectory(folder);
            var metadata = new AppListMetadata();
            string json = JsonConvert.SerializeObject(list, Newtonsoft.Json.Formatting.Indented);
            // The hash is taken over exactly the indented text written below, so the metadata
            // matches the file's content.
            metadata.hash = HashUtility.GetHashSHA256(json);
            File.WriteAllText(Path.Combine(folder, metadata.name), json);
            File.WriteAllText(Path.Combine(folder, "appListMetadata.json"), JsonConvert.SerializeObject(metadata));
            _pluginHost.LogMessage(LogSeverity.Info, $"WriteAppListFile:: {list.AppDetailsList.Count} applications written to {Path.Combine(folder, metadata.name)}");
        }

        private ApplicatinDetailsList CreateApplicationList()
        {
            return new ApplicatinDetailsList
            {
                dateTime = DateTime.UtcNow.ToString("o"),
                AppDetailsList = GetInstalledApplications()
            };
        }

        /// <summary>
        /// The applications of the machine's and the current user's Uninstall keys that have a
        /// display name, sorted by name, each name and version once.
        /// </summary>
        private List<AppDetails> GetInstalledApplications()
        {
            var apps = new List<AppDetails>();
            foreach (RegistryKey hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                foreach (string uninstallKey in UninstallKeys)
                {
                    // OpenSubKey returns null when a key is absent, e.g. the WOW6432Node key on a
                    // 32-bit system, which is skipped.
                    using (RegistryKey key = hive.OpenSubKey(uninstallKey))
                    {
                        if (key == null)
                        {
                            continue;
                        }
                        foreach (string name in key.GetSubKeyNames())
                        {
                            using (RegistryKey app = key.OpenSubKey(name))
                            {
                                string displayName = app?.GetValue("DisplayName")?.ToString();
                                // Entries without a display name (updates, components) are left
                                // out.
                                if (string.IsNullOrWhiteSpace(displayName))
                                {
                                    continue;
                                }
                                apps.Add(new AppDetails
                                {
                                    displayName = displayName,
                                    estimatedSize = app.GetValue("EstimatedSize")?.ToString(),
                                    applicationType = LegacyPackageType,
                                    displayVersion = app.GetValue("DisplayVersion")?.ToString(),
                                    publisher = app.GetValue("Publisher")?.ToString(),
                                    installDate = app.GetValue("InstallDate")?.ToString()
                                });
                            }
                        }
                    }
                }
            }
            // Keeps the first entry of each name and version pair, so a LocalMachine entry wins
            // over a CurrentUser one and a native key over WOW6432Node; the newline separator
            // stops "A1"/"2" and "A"/"12" from colliding as "A12".
            apps = apps.GroupBy(a => a.displayName + "\n" + a.displayVersion).Select(g => g.First()).ToList();
            apps.Sort(new AppDetailsComparer());
            return apps;
        }
    }
}
