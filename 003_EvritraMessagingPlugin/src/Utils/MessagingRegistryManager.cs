/*
 * Keeps per-user toast bookkeeping, suppressed notification ids and warranty-related dates in
 * HKEY_USERS under the current user's SID, and checks two machine-wide flags. The constructor
 * builds two SID-prefixed paths once, and every method opens its key, reads or writes one value,
 * and closes the key in a finally block. Writers first create the path through
 * RegistryMonitorClass, while most readers only open an existing key, so a missing key yields a
 * default. Failures are logged and swallowed, and callers see "", -1, 0, false or an empty array
 * instead of an exception. Dates are stored as invariant "s" strings and parsed back with
 * TryParse.
 */
using Microsoft.Win32;
using Evritra.PluginUtilities;
using PluginUtilities;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;

namespace Evritra.MessagingPlugin.Utils
{
    /// <summary>
    /// Toast data sits under ToastStatus\&lt;id or category&gt;, with ToastDisplayCount,
    /// GMAToastDisplayCount, LastShownTime and timeStamps values, and suppressed ids sit under
    /// SuppressedNotifications as subkey names.
    /// </summary>
    public class MessagingRegistryManager
    {
        /// <summary>
        /// Relative to HKEY_USERS, of the form "&lt;SID&gt;\SOFTWARE\...\MessagingPlugin", and the
        /// parent of both the ToastStatus and the SuppressedNotifications subkeys.
        /// </summary>
        private readonly string _userMessagingPluginRegistryPath;
        private const string SuppressedNotifications = "SuppressedNotifications";
        private const string MessagingPluginRegistryPath = "SOFTWARE\\Evritra\\UDC\\Plugins\\MessagingPlugin";
        /// <summary>
        /// One key shared by the three warranty values and by any smart-tag value name a caller
        /// passes in.
        /// </summary>
        private readonly string _userWarrantyRegistryPath;
        private const string WarrantyRegistryPath = "SOFTWARE\\Evritra\\UDC\\warranty";
        private const string AnonymousMetricsRegistryPath = "SOFTWARE\\Evritra\\AnonymousMetrics";
        /// <summary>
        /// Checked only when the key on the line above does not report enabled, because
        /// AreAnonymousMetricsEnabled ORs the two.
        /// </summary>
        private const string AnonymousMetricsRegistryPathForARM = "Software\\WOW6432Node\\Evritra\\AnonymousMetrics";
        /// <summary>
        /// Value names under the warranty key. SetSmartTagExpiryDate given one of these names would
        /// overwrite that value.
        /// </summary>
        private readonly string RegWarrantyExpiryDate = "warranty_expiry_date";
        private readonly string RegLastCheckDate = "last_check_date";
        private readonly string RegNextCheckDate = "next_check_date";

        public MessagingRegistryManager()
        {
            // Both paths are fixed here from the identity at construction, so an instance stays
            // bound to that user's hive.
            var currentUser = System.Security.Principal.WindowsIdentity.GetCurrent();
            _userMessagingPluginRegistryPath = UserIdentity.GetSid(currentUser) + "\\" + MessagingPluginRegistryPath;
            _userWarrantyRegistryPath = UserIdentity.GetSid(currentUser) + "\\" + WarrantyRegistryPath;
        }

        /// <summary>
        /// Increments ToastDisplayCount, treating a missing value as zero, and stamps
        /// LastShownTime. For example, a stored 3 becomes 4, and a first call writes 1.
        /// </summary>
        internal void RecordToastDisplayCount(string messageIdOrCategory)
        {
            RegistryKey regKey = null;
            try
            {
                string registryPath = _userMessagingPluginRegistryPath + @"\ToastStatus\" + messageIdOrCategory;
                // Creating the path first lets the writable OpenSubKey below succeed the first
                // time an id or category is recorded.
                RegistryMonitorClass.CreateRegPathIfDoesNotExists(Registry.Users.Name, registryPath);
                regKey = Registry.Users.OpenSubKey(registryPath, true);
                if (regKey != null)
                {
                    PluginHostSingleton.LogMessage(LogSeverity.Debug, $"Recording ToastDisplayCount for {registryPath}");
                    // -1 is the sentinel for "no value yet", which is the same sentinel
                    // GetToastDisplayCount returns.
                    int displayCount = (int)regKey.GetValue("ToastDisplayCount", -1);
                    if (displayCount != -1)
                    {
                        regKey.SetValue("ToastDisplayCount", ++displayCount, RegistryValueKind.DWord);
                    }
                    else
                    {
                        regKey.SetValue("ToastDisplayCount", 1, RegistryValueKind.DWord);
                    }
                    // The "s" pattern gives local time as yyyy-MM-ddTHH:mm:ss with no offset,
                    // which is the form GetToastLastShownTime compares later.
                    regKey.SetValue("LastShownTime", DateTime.Now.ToString("s", CultureInfo.InvariantCulture), RegistryValueKind.String);
                }
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogError("Exception while recording ToastDisplayCount " + ex.ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
            finally
            {
                regKey?.Close();
            }
        }

        /// <summary>
        /// Overwrites GMAToastDisplayCount with the caller's count rather than incrementing it.
        /// This value is separate from ToastDisplayCount in the same key, so it does not change
        /// what GetToastDisplayCount sums.
        /// </summary>
        internal void RecordGMAToastDisplayCount(string messageId, int count)
        {

            RegistryKey regKey = null;
            try
            {
                string registryPath = _userMessagingPluginRegistryPath + @"\ToastStatus\" + messageId;
                RegistryMonitorClass.CreateRegPathIfDoesNotExists(Registry.Users.Name, registryPath);
                regKey = Registry.Users.OpenSubKey(registryPath, true);
                if (regKey != null)
                {
                    PluginHostSingleton.LogError($"Recording GMA ToastDisplayCount for {registryPath}", System.Reflection.MethodBase.GetCurrentMethod().Name);
                    regKey.SetValue("GMAToastDisplayCount", count, RegistryValueKind.DWord);
                }
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogError("Exception while recording GMA ToastDisplayCount " + ex.ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
            finally
            {
                regKey?.Close();
            }
        }

        /// <summary>
        /// Appends the current local time to the semicolon-separated timeStamps value, so "A"
        /// becomes "A;B". Within this class only UpdateTimeStampsListForShownToast replaces the
        /// list, and this method only ever lengthens it.
        /// </summary>
        internal void RecordTimeStampsForShownToast(string messageCategory)
        {
            RegistryKey regKey = null;
            try
            {
                string registryPath = _userMessagingPluginRegistryPath + @"\ToastStatus\" + messageCategory;
                RegistryMonitorClass.CreateRegPathIfDoesNotExists(Registry.Users.Name, registryPath);
                regKey = Registry.Users.OpenSubKey(registryPath, true);
                if (regKey != null)
                {
                    PluginHostSingleton.LogMessage(LogSeverity.Debug, $"Recording timeStamps for {registryPath}");
                    string timeStampList = (string)regKey.GetValue("timeStamps", "");
                    var recordedTime = DateTime.Now.ToString("s", CultureInfo.InvariantCulture);
                    // An empty or missing list gets the bare time with no leading separator, so
                    // the stored string never starts with ";".
                    if (string.IsNullOrEmpty(timeStampList))
                    {
                        regKey.SetValue("timeStamps", recordedTime, RegistryValueKind.String);
                    }
                    else
                    {
                        timeStampList = timeStampList + ";" + recordedTime;
                        regKey.SetValue("timeStamps", timeStampList, RegistryValueKind.String);
                    }
                }
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogError("Exception while recording timeStamps " + messageCategory + "." + ex.ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
            finally
            {
                regKey?.Close();
            }
        }

        /// <summary>
        /// Replaces the whole timeStamps value with the caller's string as given. Any pruning and
        /// the separator format are therefore the caller's responsibility, and
        /// GetTimeStampsForShownToast returns exactly what was written here.
        /// </summary>
        internal void UpdateTimeStampsListForShownToast(string messageCategory, string timeStampList)
        {
            RegistryKey regKey = null;
            try
            {
                string registryPath = _userMessagingPluginRegistryPath + @"\ToastStatus\" + messageCategory;
                RegistryMonitorClass.CreateRegPathIfDoesNotExists(Registry.Users.Name, registryPath);
                regKey = Registry.Users.OpenSubKey(registryPath, true);
                if (regKey != null)
                {
                    PluginHostSingleton.LogMessage(LogSeverity.Debug, $"Recording timeStamps for {registryPath}" + "with timeStampList:" + timeStampList);
                    regKey.SetValue("timeStamps", timeStampList, RegistryValueKind.String);
                }
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogError("Exception while recording timeStamps " + messageCategory + "." + ex.ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
            finally
            {
                regKey?.Close();
            }
        }

        /// <summary>
        /// Returns "" when the key or the value is missing or the read fails. It does not create
        /// the key, so looking up an unknown id leaves the registry unchanged.
        /// </summary>
        private string GetToastLastShownTime(string messageIdOrCategory)
        {
            RegistryKey regKey = null;

            string lastShownTime = "";
            try
            {
                string registryPath = _userMessagingPluginRegistryPath + @"\ToastStatus\" + messageIdOrCategory;
                regKey = Registry.Users.OpenSubKey(registryPath, true);
                if (regKey != null)
                {
                    lastShownTime = (string)regKey.GetValue("LastShownTime", "");
                    PluginHostSingleton.LogMessage(LogSeverity.Debug, $" LastShownTime for {registryPath} is {lastShownTime}");
                }
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogError("Exception while recording LastShownTime " + ex.ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
            finally
            {
                regKey?.Close();
            }

            return lastShownTime;
        }

        /// <summary>
        /// Looks up each id through the string overload and drops entries that are empty or
        /// unparsable. It then returns the latest of the remaining original strings, or "" if none
        /// remain. For example, ids with times 10:00 and 12:00 return the 12:00 string.
        /// </summary>
        internal string GetToastLastShownTime(List<string> ids)
        {
            // The filter uses TryParse in the current culture, while the loop uses Parse with the
            // invariant culture. Strings written in the "s" pattern parse under both.
            List<string> lastShownTimes = ids.Select(GetToastLastShownTime).Where(t => DateTime.TryParse(t, out _)).ToList();
            if (lastShownTimes.Any() == false)
            {
                return "";
            }
            // A linear scan for the maximum. On equal times the earlier id's string is kept
            // because the comparison is strict.
            string latestTime = lastShownTimes[0];
            for (var i = 1; i < lastShownTimes.Count; i++)
            {
                if (DateTime.Parse(latestTime, CultureInfo.InvariantCulture) < DateTime.Parse(lastShownTimes[i], CultureInfo.InvariantCulture))
                {
                    latestTime = lastShownTimes[i];
                }
            }
            return latestTime;
        }
        /// <summary>
        /// Returns the raw semicolon-separated list, or "" when the key or value is missing or the
        /// read fails. Splitting the list is left to the caller.
        /// </summary>
        internal string GetTimeStampsForShownToast(string messageCategory)
        {
            RegistryKey regKey = null;

            string timeStampList = "";
            try
            {
                string registryPath = _userMessagingPluginRegistryPath + @"\ToastStatus\" + messageCategory;
                regKey = Registry.Users.OpenSubKey(registryPath, true);
                if (regKey != null)
                {
                    timeStampList = (string)regKey.GetValue("timeStamps", "");
                    PluginHostSingleton.LogMessage(LogSeverity.Debug, $" timeStamps for category {messageCategory} from registryPath: {registryPath} is {timeStampList}");
                }
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogError("Exception while getting timeStamps for category " + messageCategory + " with error:" + ex.ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
            finally
            {
                regKey?.Close();
            }

            return timeStampList;
        }
        /// <summary>
        /// Returns -1 for a missing key, a missing value or a read error. This keeps "never
        /// recorded" distinct from a stored 0, and the list overload relies on that difference.
        /// </summary>
        private int GetToastDisplayCount(string messageIdOrCategory)
        {
            RegistryKey regKey = null;

            int displayCount = -1;
            try
            {
                string registryPath = _userMessagingPluginRegistryPath + @"\ToastStatus\" + messageIdOrCategory;
                regKey = Registry.Users.OpenSubKey(registryPath, true);
                PluginHostSingleton.LogDebug($"regkey path : {registryPath} , messageIdOrCategory : {messageIdOrCategory}");

                if (regKey != null)
                {
                    PluginHostSingleton.LogDebug("base key is not empty");
                    displayCount = (int)regKey.GetValue("ToastDisplayCount", -1);
                    PluginHostSingleton.LogMessage(LogSeverity.Debug, $"ToastDisplayCount for {registryPath} is {displayCount}");
                }
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogError("Exception while reading ToastDisplayCount from registry" + ex.ToString());
            }
            finally
            {
                regKey?.Close();
            }

            return displayCount;
        }
        /// <summary>
        /// Sums the counts of all ids and skips the -1 sentinels. For example, counts 2, -1 and 3
        /// give 5, and all-missing ids give 0. A stored 0 is kept because the filter is c &gt;= 0.
        /// </summary>
        internal int GetToastDisplayCount(List<string> ids)
        {
            List<int> displayCounts = ids.Select(GetToastDisplayCount).Where(c => c >= 0).ToList();
            if (displayCounts.Any() == false)
            {
                return 0;
            }
            else
            {
                return displayCounts.Sum();
            }
        }

        /// <summary>
        /// Deletes the SuppressedNotifications subkey named by messageId together with everything
        /// under it. A missing parent or child makes this a no-op, and errors are logged with the
        /// message text only.
        /// </summary>
        internal void RemoveSuppressedToastFromRegistry(string messageId)
        {
            var suppressedNotificationsPath = _userMessagingPluginRegistryPath + @"\" + SuppressedNotifications;
            try
            {
                using (var suppressedNotificationsParentKey = Registry.Users.OpenSubKey(suppressedNotificationsPath, true))
                {
                    if (suppressedNotificationsParentKey != null)
                    {
                        // A read-only probe that confirms the child exists before deletion.
                        // DeleteSubKeyTree is only reached when the probe finds the child.
                        var suppressedNotificationKey = suppressedNotificationsParentKey.OpenSubKey(messageId);
                        if (suppressedNotificationKey != null)
                        {
                            // Releases the probe handle before the tree is deleted, so this code
                            // holds no open handle on the key it removes.
                            suppressedNotificationKey.Close();
                            suppressedNotificationsParentKey.DeleteSubKeyTree(messageId);
                            PluginHostSingleton.LogMessage(LogSeverity.Debug, $"Suppresed notification entry for '{messageId}' deleted successfully.");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                PluginHostSingleton.LogMessage(LogSeverity.Error, "Exception while deleting suprressed toast: " + e.Message);
            }
        }

        /// <summary>
        /// Records an id as suppressed by creating a subkey with that name and setting a
        /// SuppressedToast marker of 1. Adding an existing id opens the same subkey and rewrites
        /// the marker, so duplicates do not create extra entries.
        /// </summary>
        internal void AddToSuppressedNotifications(string id)
        {
            var suppressedNotificationsPath = _userMessagingPluginRegistryPath + @"\" + SuppressedNotifications;
            PluginHostSingleton.LogMessage(LogSeverity.Debug, $"'{suppressedNotificationsPath}' : adding suppressed toast");
            try
            {
                // CreateSubKey opens the parent if it already exists, so the first add and later
                // adds follow the same path.
                using (var suppressedNotificationsParentKey = Registry.Users.CreateSubKey(suppressedNotificationsPath, true))
                using (var securedToastSubFolder = suppressedNotificationsParentKey.CreateSubKey(id))
                {
                    securedToastSubFolder?.SetValue("SuppressedToast", 1, RegistryValueKind.DWord); // using something unique so that easily deletable
                }
                PluginHostSingleton.LogMessage(LogSeverity.Debug, $"Device is offline : '{id}' added successfully to suppressed ids.");
            }
            catch (Exception e)
            {
                PluginHostSingleton.LogMessage(LogSeverity.Error, "Exception : " + e.Message);
            }
        }

        /// <summary>
        /// Returns the suppressed ids as the subkey names. Because it uses CreateSubKey, even a
        /// read leaves an empty SuppressedNotifications key behind, and the result on error is an
        /// empty array.
        /// </summary>
        internal string[] GetSuppressedNotifications()
        {
            var suppressedNotificationsPath = _userMessagingPluginRegistryPath + @"\" + SuppressedNotifications;
            try
            {
                using (var suppressedNotificationsParentKey = Registry.Users.CreateSubKey(suppressedNotificationsPath))
                {
                    if (suppressedNotificationsParentKey != null)
                    {
                        return suppressedNotificationsParentKey.GetSubKeyNames();
                    }
                }
            }
            catch (Exception e)
            {
                PluginHostSingleton.LogMessage(LogSeverity.Debug, " Exception while accessing suppressed notifications registry: " + e.Message);
            }
            return new string[0];
        }

        /// <summary>
        /// The out value starts as UtcNow, and the method returns true only when a non-empty value
        /// parses. On false, the out value is still UtcNow when nothing was stored. A stored but
        /// unparsable string leaves it at DateTime.MinValue, because TryParse resets its out
        /// argument.
        /// </summary>
        internal virtual bool GetWarrantyExpiryDate(out DateTime warrantyExpiryDate)
        {
            RegistryKey regKey = null;
            warrantyExpiryDate = DateTime.UtcNow;

            string expiryTime = "";
            try
            {
                // The key is opened writable although only read. If it is missing, expiryTime
                // stays "" and the method returns false.
                regKey = Registry.Users.OpenSubKey(_userWarrantyRegistryPath, true);
                if (regKey != null)
                {
                    expiryTime = (string)regKey.GetValue(RegWarrantyExpiryDate, "");
                    PluginHostSingleton.LogMessage(4, $"{RegWarrantyExpiryDate} is {expiryTime}");
                }
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogError($"Exception while getting {RegWarrantyExpiryDate}:" + ex.ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
            finally
            {
                regKey?.Close();
            }

            return !string.IsNullOrEmpty(expiryTime) && DateTime.TryParse(expiryTime, out warrantyExpiryDate);
        }

        /// <summary>
        /// Stores the date in the invariant "s" pattern, which drops the DateTime kind and offset.
        /// The reader therefore gets back an Unspecified-kind value, and the writer and reader must
        /// agree on UTC or local time.
        /// </summary>
        internal virtual void SetWarrantyExpiryDate(DateTime warrantyExpiryDate)
        {
            RegistryKey regKey = null;
            try
            {
                RegistryMonitorClass.CreateRegPathIfDoesNotExists(Registry.Users.Name, _userWarrantyRegistryPath);
                regKey = Registry.Users.OpenSubKey(_userWarrantyRegistryPath, true);
                if (regKey != null)
                {
                    PluginHostSingleton.LogDebug($"Recording {RegWarrantyExpiryDate}:{warrantyExpiryDate.ToString("s", CultureInfo.InvariantCulture)}", System.Reflection.MethodBase.GetCurrentMethod().Name);
                    regKey.SetValue(RegWarrantyExpiryDate, warrantyExpiryDate.ToString("s", CultureInfo.InvariantCulture), RegistryValueKind.String);
                }
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogError($"Exception while recording {RegWarrantyExpiryDate}.{ex}", System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
            finally
            {
                regKey?.Close();
            }
        }

        /// <summary>
        /// Uses the same out and return rules as GetWarrantyExpiryDate, but for a value name
        /// supplied by the caller under the warranty key. Read failures are logged at debug level,
        /// not as errors.
        /// </summary>
        internal virtual bool GetSmartTagExpiryDate(out DateTime expiryDate, string expiryKey)
        {
            RegistryKey regKey = null;
            expiryDate = DateTime.UtcNow;
            try
            {
                regKey = Registry.Users.OpenSubKey(_userWarrantyRegistryPath, true);
                if (regKey != null)
                {
                    var dateString = (string) regKey.GetValue(expiryKey,"");
                    PluginHostSingleton.LogDebug($"{expiryKey} : {dateString}", System.Reflection.MethodBase.GetCurrentMethod().Name);
                    // Returning from inside try still runs the finally, so the key is closed on
                    // success as well.
                    if (!string.IsNullOrEmpty(dateString) && DateTime.TryParse(dateString, out expiryDate))
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogDebug($"Exception while reading {expiryKey}" + ex.ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
            finally
            {
                regKey?.Close();
            }

            return false;
        }

        /// <summary>
        /// Writes the caller-named value under the warranty key, creating the key path first, in
        /// the same "s" pattern that GetSmartTagExpiryDate parses.
        /// </summary>
        internal virtual void SetSmartTagExpiryDate(DateTime expiryDate, string expiryKey)
        {
            RegistryKey regKey = null;
            try
            {
                RegistryMonitorClass.CreateRegPathIfDoesNotExists(Registry.Users.Name, _userWarrantyRegistryPath);
                regKey = Registry.Users.OpenSubKey(_userWarrantyRegistryPath, true);
                if (regKey != null)
                {
                    PluginHostSingleton.LogDebug($"Recording {expiryKey}:{expiryDate.ToString("s", CultureInfo.InvariantCulture)}", System.Reflection.MethodBase.GetCurrentMethod().Name);
                    regKey.SetValue(expiryKey, expiryDate.ToString("s", CultureInfo.InvariantCulture), RegistryValueKind.String);
                }
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogError($"Exception while recording {expiryKey}.{ex}", System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
            finally
            {
                regKey?.Close();
            }
        }

        /// <summary>
        /// Follows the same rules as GetWarrantyExpiryDate: UtcNow when nothing is stored, MinValue
        /// after a failed parse, and true only when the value parses.
        /// </summary>
        internal virtual bool GetWarrantyNextCheckDate(out DateTime nextCheckDate)
        {
            RegistryKey regKey = null;
            nextCheckDate = DateTime.UtcNow;

            string checkDate = "";
            try
            {
                regKey = Registry.Users.OpenSubKey(_userWarrantyRegistryPath, true);
                if (regKey != null)
                {
                    checkDate = (string)regKey.GetValue(RegNextCheckDate, "");
                    PluginHostSingleton.LogMessage(4, $"{RegNextCheckDate} is {checkDate}");
                }
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogMessage(4, $"Exception while getting {RegNextCheckDate}:" + ex);
            }
            finally
            {
                regKey?.Close();
            }

            return !string.IsNullOrEmpty(checkDate) && DateTime.TryParse(checkDate, out nextCheckDate);
        }

        /// <summary>
        /// The counterpart of GetWarrantyNextCheckDate. It writes an "s" string without kind
        /// information.
        /// </summary>
        internal virtual void SetWarrantyNextCheckDate(DateTime nextCheckDate)
        {
            RegistryKey regKey = null;
            try
            {
                RegistryMonitorClass.CreateRegPathIfDoesNotExists(Registry.Users.Name, _userWarrantyRegistryPath);
                regKey = Registry.Users.OpenSubKey(_userWarrantyRegistryPath, true);
                if (regKey != null)
                {
                    PluginHostSingleton.LogDebug($"Recording {RegNextCheckDate}:{nextCheckDate.ToString("s", CultureInfo.InvariantCulture)}", System.Reflection.MethodBase.GetCurrentMethod().Name);
                    regKey.SetValue(RegNextCheckDate, nextCheckDate.ToString("s", CultureInfo.InvariantCulture), RegistryValueKind.String);
                }
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogError($"Exception while recording {RegNextCheckDate}.{ex}", System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
            finally
            {
                regKey?.Close();
            }
        }

        /// <summary>
        /// Follows the same rules as GetWarrantyNextCheckDate, but reads the last_check_date value.
        /// </summary>
        internal virtual bool GetWarrantyLastCheckDate(out DateTime lastCheckDate)
        {
            RegistryKey regKey = null;
            lastCheckDate = DateTime.UtcNow;

            string checkDate = "";
            try
            {
                regKey = Registry.Users.OpenSubKey(_userWarrantyRegistryPath, true);
                if (regKey != null)
                {
                    checkDate = (string)regKey.GetValue(RegLastCheckDate, "");
                    PluginHostSingleton.LogMessage(4, $"{RegLastCheckDate} is {checkDate}");
                }
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogMessage(4, $"Exception while getting {RegLastCheckDate}:" + ex);
            }
            finally
            {
                regKey?.Close();
            }

            return !string.IsNullOrEmpty(checkDate) && DateTime.TryParse(checkDate, out lastCheckDate);
        }

        /// <summary>
        /// The counterpart of GetWarrantyLastCheckDate. It creates the warranty path if needed
        /// before writing.
        /// </summary>
        internal virtual void SetWarrantyLastCheckDate(DateTime lastCheckDate)
        {
            RegistryKey regKey = null;
            try
            {
                RegistryMonitorClass.CreateRegPathIfDoesNotExists(Registry.Users.Name, _userWarrantyRegistryPath);
                regKey = Registry.Users.OpenSubKey(_userWarrantyRegistryPath, true);
                if (regKey != null)
                {
                    PluginHostSingleton.LogDebug($"Recording {RegLastCheckDate}:{lastCheckDate.ToString("s", CultureInfo.InvariantCulture)}", System.Reflection.MethodBase.GetCurrentMethod().Name);
                    regKey.SetValue(RegLastCheckDate, lastCheckDate.ToString("s", CultureInfo.InvariantCulture), RegistryValueKind.String);
                }
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogError($"Exception while recording {RegLastCheckDate}.{ex}", System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
            finally
            {
                regKey?.Close();
            }
        }

        internal virtual bool AreAnonymousMetricsEnabled()
        {
            // The || short-circuits, so the second path is read only when the first is missing or
            // not set to 1.
            bool result = AreAnonymousMetricsEnabled(AnonymousMetricsRegistryPath) || AreAnonymousMetricsEnabled(AnonymousMetricsRegistryPathForARM);
            PluginHostSingleton.LogDebug($"Are anonymous metrics enables: {result}", System.Reflection.MethodBase.GetCurrentMethod().Name);
            return result;
        }

        /// <summary>
        /// Reads HKEY_LOCAL_MACHINE read-only. The result is true only when "enabled" equals 1; a
        /// missing key or value counts as 0, and any exception yields false.
        /// </summary>
        private bool AreAnonymousMetricsEnabled(string path)
        {
            RegistryKey regKey = null;
            try
            {
                regKey = Registry.LocalMachine.OpenSubKey(path);
                if (regKey != null)
                {
                    // The cast expects a DWORD. A value of another type throws into the catch and
                    // is reported as disabled.
                    return (int)regKey.GetValue("enabled", 0) == 1;
                }
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogError($"Exception while checking anonymous metrics: {ex}", System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
            finally
            {
                regKey?.Close();
            }

            return false;
        }

        /// <summary>
        /// Static, so it needs no instance or SID. It reports only whether the named
        /// HKEY_CLASSES_ROOT key exists and ignores its contents.
        /// </summary>
        public static bool IsVantageInstalled()
        {
            RegistryKey regKey = null;
            try
            {
                regKey = Registry.ClassesRoot.OpenSubKey("evritra-vantage3");
                if (regKey != null)
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogError($"Exception while checking if vantage is installed: {ex}", System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
            finally
            {
                regKey?.Close();
            }

            return false;
        }
    }
}
