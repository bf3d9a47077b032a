/*
 * Static helpers for the messaging plugin: reading cached machine values, deleting temporary
 * images, checking URLs, splitting argument strings, rewriting URLs for the current environment,
 * picking UI cultures, parsing JSON, duration and date values with fallbacks, hashing, and
 * detecting whether the Windows console session is locked. The helpers stand apart from each
 * other, except that TryConvertToTimeSpanWithBounds builds on TryConvertToTimeSpan and
 * IsSessionLocked uses the WTS declarations and structs. Many of them catch their own exceptions,
 * log through PluginHostSingleton and return a default, so callers get a usable value rather than
 * an error.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Policy;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using Evritra.PluginUtilities;
using PluginUtilities;
using Evritra.MessagingPlugin.DeviceInfo;
using System.IO;

namespace Evritra.MessagingPlugin.Utils
{
    internal static class Utils
    {
        // P/Invoke declarations
        [DllImport("kernel32.dll")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern uint WTSGetActiveConsoleSessionId();

        /// <summary>
        /// On success the native side allocates ppBuffer, which must be released with
        /// WTSFreeMemory. SetLastError keeps the Win32 error available to
        /// Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("Wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern bool WTSQuerySessionInformationW(
            IntPtr hServer,
            int SessionId,
            WTS_INFO_CLASS WTSInfoClass,
            out IntPtr ppBuffer,
            out int pBytesReturned);

        [DllImport("Wtsapi32.dll")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern void WTSFreeMemory(IntPtr memory);

        /// <summary>
        /// Zero is the Win32 value for the local server, so queries target this machine.
        /// </summary>
        private static readonly IntPtr WTS_CURRENT_SERVER_HANDLE = IntPtr.Zero;

        /// <summary>
        /// Only the one information class used here is declared. Its value must equal the native
        /// constant so that marshalling requests the right data.
        /// </summary>
        public enum WTS_INFO_CLASS
        {
            WTSSessionInfoEx = 25
        }

        /// <summary>
        /// Members take the values 0 to 9 in declaration order to mirror the native enum;
        /// reordering them would misread SessionState.
        /// </summary>
        private enum WTS_CONNECTSTATE_CLASS
        {
            WTSActive,
            WTSConnected,
            WTSConnectQuery,
            WTSShadow,
            WTSDisconnected,
            WTSIdle,
            WTSListen,
            WTSReset,
            WTSDown,
            WTSInit
        }

        /// <summary>
        /// Managed mirror of the leading part of the native structure, covering enough to read
        /// Level and the Level1 session fields. IsSessionLocked checks the returned size against
        /// this layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WTSINFOEXW
        {
            public uint Level;
            public uint Reserved;
            public WTSINFOEX_LEVEL_W Data;
        }

        /// <summary>
        /// Explicit layout with Level1 at offset 0 reproduces the native union, of which only this
        /// member is read.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct WTSINFOEX_LEVEL_W
        {
            [FieldOffset(0)]
            public WTSINFOEX_LEVEL1_W Level1;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WTSINFOEX_LEVEL1_W
        {
            public uint SessionId;
            public WTS_CONNECTSTATE_CLASS SessionState;
            /// <summary>
            /// IsSessionLocked compares this whole value against its unlock constant.
            /// </summary>
            public uint SessionFlags;
        }

        /// <summary>
        /// Reads os_region into countryCode and device_mt into model from the cached machine
        /// information. Each value is overwritten with null when its key is absent. A value keeps
        /// its previous contents if the read throws before the lookup, since the exception is only
        /// logged.
        /// </summary>
        internal static void GetCountryCodeAndModelFromUdcCache(ref string model, ref string countryCode)
        {
            try
            {
                var machineInfo = new MachineInformationCacheReader();
                Dictionary<string, string> machineInfoDict;
                machineInfo.GetDataFromMachineInfoFile(out machineInfoDict, new string[] { "os_region", "device_mt" });
                machineInfoDict.TryGetValue("os_region", out countryCode);
                machineInfoDict.TryGetValue("device_mt", out model);
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogMessage(LogSeverity.Info, "Exception during GetCountryCodeAndModelFromUdcCache " + ex.Message);
            }
        }
        /// <summary>
        /// Same as GetCountryCodeAndModelFromUdcCache but asks only for os_region. countryCode
        /// becomes null when the key is missing and keeps its value on an exception.
        /// </summary>
        internal static void GetCountryCodeFromUdcCache(ref string countryCode)
        {
            try
            {
                var machineInfo = new MachineInformationCacheReader();
                Dictionary<string, string> machineInfoDict;
                machineInfo.GetDataFromMachineInfoFile(out machineInfoDict, new string[] { "os_region" });
                machineInfoDict.TryGetValue("os_region", out countryCode);
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogMessage(LogSeverity.Info, "Exception during GetCountryCodeAndModelFromUdcCache " + ex.Message);
            }
        }
        /// <summary>
        /// Deletes the file when the path is non-empty and the file exists. A missing file is a
        /// silent no-op, and a delete error is logged, never thrown.
        /// </summary>
        internal static void CleanupImage(string imagePath)
        {
            if (!string.IsNullOrEmpty(imagePath))
            {
                try
                {
                    if (File.Exists(imagePath))
                    {
                        File.Delete(imagePath);
                        PluginHostSingleton.LogMessage(LogSeverity.Info, $"Successfully deleted temporary image: {imagePath}");
                    }
                }
                catch (Exception ex)
                {
                    PluginHostSingleton.LogMessage(LogSeverity.Info, $"Failed to delete temporary image: {ex.Message}");
                }
            }
        }
        internal static bool IsValidHttpsUrl(string url)
        {
            if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return false;

            // Regular Expression for URL validation
            Regex rx = new Regex(@"^https:\/\/[a-zA-Z0-9]+([\-\.]{1}[a-zA-Z0-9]+)*\.[a-zA-Z]{2,20}(:[0-9]{1,5})?.*?$");
            // The prefix check ignores case but the regex scheme does not, so only a lowercase
            // https scheme passes. The host must be letter or digit labels joined by single dots
            // or hyphens, ending in a dot and a label of 2 to 20 letters, with an optional port of
            // 1 to 5 digits; anything may follow. A single-label host, or one with a doubled dot,
            // fails.
            return rx.IsMatch(url);
        }

        /// <summary>
        /// Splits args on delimiter, then splits each piece on its first '=' and trims the key and
        /// value; keys compare ignoring case. For example, "a=1; b = x=y ;A=3;junk" with ';' gives
        /// a→1 and b→x=y, while A=3 is dropped as a duplicate of a and junk has no '='. Null or
        /// whitespace input gives an empty dictionary.
        /// </summary>
        internal static Dictionary<string, string> SplitArguments(string args, char delimiter)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(args)) return result;

            foreach (var keyValuePair in args.Split(delimiter).Select(pair => pair.Split(new[] { '=' }, 2)))
            {
                // Among duplicate keys (after trimming), the first value is kept.
                if (keyValuePair.Length == 2 && !string.IsNullOrWhiteSpace(keyValuePair[0]) && !result.ContainsKey(keyValuePair[0].Trim()))
                {
                    result.Add(keyValuePair[0].Trim(), keyValuePair[1].Trim());
                }
            }
            return result;
        }

        /// <summary>
        /// Parses input string with known variables as delimiters.
        /// Each variable indicates the start of a new key-value pair.
        /// Values may be quoted or unquoted, and may involve multiple colons.
        /// </summary>
        internal static Dictionary<string, string> ParseWithKnownVars(string input, string[] knownVars)
        {
            // A new pair begins only where a known name follows the start of input or an '&' and
            // is itself followed by '='. Everything up to the next such name is the value, so '&'
            // and ':' inside values are kept. For example, "a=1&b=x:y&d=2&c=" with knownVars a, b
            // and c gives a→1, b→x:y&d=2 and c→an empty string.
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            if (string.IsNullOrEmpty(input)) return result;

            // Names are regex-escaped, so special characters in them match literally, and the
            // match ignores case.
            var escapedVars = knownVars.Select(Regex.Escape);
            var pattern = @"(?:^|&)(?:" + string.Join("|", escapedVars) + @")=";
            var regex = new Regex(pattern, RegexOptions.IgnoreCase);

            var matches = regex.Matches(input);
            if (matches.Count == 0) return result;

            for (int i = 0; i < matches.Count; i++)
            {
                var match = matches[i];
                // The key keeps the casing found in input, not the casing in knownVars.
                string key = match.Value.Trim('&');
                if (key.EndsWith("=")) key = key.Substring(0, key.Length - 1);

                int valueStart = match.Index + match.Length;
                int valueEnd = (i + 1 < matches.Count) ? matches[i + 1].Index : input.Length;
                int length = valueEnd - valueStart;
                if (length < 0) length = 0;

                string value = input.Substring(valueStart, length);

                // Trim leading and trailing '&' characters
                value = value.Trim('&');

                // The dictionary ignores case, so a name repeated in input in any casing keeps its
                // last value.
                result[key] = value;
                PluginHostSingleton.LogDebug(key + " : " + value, nameof(ParseWithKnownVars));
            }

            return result;
        }

        /// <summary>
        /// Replaces the fixed production host in pwaUrl with the dev, qa or sit host when baseUrl
        /// contains the matching marker. Each check replaces from the original pwaUrl, so if
        /// baseUrl contains several markers, sit, the last one checked, wins. With no marker, or
        /// when pwaUrl lacks the production host, pwaUrl comes back unchanged. baseUrl must not be
        /// null.
        /// </summary>
        internal static string GetPWAUrlForCurrentUdsEnv(string pwaUrl, string baseUrl)
        {
            string newpwaUrl = pwaUrl;

            if (baseUrl.Contains("uds-dev"))
            {
                newpwaUrl = pwaUrl.Replace("uds.evritra.com", "uds-dev.evritra.com");
            }

            if (baseUrl.Contains("uds-qa"))
            {
                newpwaUrl = pwaUrl.Replace("uds.evritra.com", "uds-qa.evritra.com");
            }

            if (baseUrl.Contains("uds-sit"))
            {
                newpwaUrl = pwaUrl.Replace("uds.evritra.com", "uds-sit.evritra.com");
            }

            PluginHostSingleton.LogMessage(LogSeverity.Info, "apiBaseUri in config:" + baseUrl + " pwaUrl in digest:" + pwaUrl + " newPwaUrl:" + newpwaUrl);
            return newpwaUrl;
        }

        /// <summary>
        /// Gets the current UI language culture like fr-CH,en-US..
        /// </summary>
        /// <returns>Culture like fr-CH</returns>

        public static string GetCurrentLanguageCulture()
        {
            // Returns the full UI culture name, such as fr-CH. "en" is returned only if reading
            // the culture throws.
            string culture = "en";

            try
            {
                culture = Thread.CurrentThread.CurrentUICulture.Name;
                PluginHostSingleton.LogDebug("Fetched current UI culture: " + culture, nameof(GetCurrentLanguageCulture));
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogError("Exception while getting current culture: " + ex.Message, nameof(GetCurrentLanguageCulture));
            }

            return culture;
        }

        /// <summary>
        /// Gets the current UI language culture like fr,en..
        /// </summary>
        /// <returns>Culture like fr</returns>
        public static string GetCurrentParentLanguageCulture()
        {
            // "en" is kept if reading the culture throws.
            string culture = "en";

            try
            {
                //Using parent language as our filtershows handles library by parent
                string currentCultureName = Thread.CurrentThread.CurrentUICulture.Name;
                // These four names are kept whole instead of being reduced to their parent. For
                // any other name the parent is used, so fr-CH becomes fr.
                if (currentCultureName.Equals("zh-Hans", StringComparison.OrdinalIgnoreCase) ||
                    currentCultureName.Equals("zh-Hant", StringComparison.OrdinalIgnoreCase) ||
                    currentCultureName.Equals("zh-hk", StringComparison.OrdinalIgnoreCase) ||
                    currentCultureName.Equals("pt-BR", StringComparison.OrdinalIgnoreCase))
                {
                    culture = Thread.CurrentThread.CurrentUICulture.Name;
                }
                else
                {
                    culture = Thread.CurrentThread.CurrentUICulture.Parent.Name;
                }

                // The lower-cased full name is then looked up, and a hit overrides the first step:
                // zh-TW gives zh-hant, nn-NO gives nb and pt-BR gives pt-br.
                string currentLanguage = CultureInfo.CurrentUICulture.Name.ToLowerInvariant();
                var languageDictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                    {
                        { "zh", "zh-hans" }, { "zh-cn", "zh-hans" }, { "zh-sg", "zh-hans" }, { "zh-hans", "zh-hans" },
                        { "zh-hans-cn", "zh-hans" }, { "zh-hans-sg", "zh-hans" }, { "zh-hans-hk", "zh-hans" },
                        { "zh-hans-mo", "zh-hans" }, { "zh-hans-tw", "zh-hans" }, { "zh-tw", "zh-hant" }, { "zh-hk", "zh-hant" },
                        { "zh-mo", "zh-hant" }, { "zh-hant", "zh-hant" }, { "zh-hant-tw", "zh-hant" }, { "zh-hant-hk", "zh-hant" },
                        { "zh-hant-mo", "zh-hant" }, { "zh-hant-sg", "zh-hant" }, { "zh-hant-cn", "zh-hant" }, { "no", "nb" },
                        { "nn", "nb" }, { "nn-no", "nb" }, { "no-no", "nb" }, { "pt-br", "pt-br" }
                    };

                // Check if the current language exists in the dictionary
                if (languageDictionary.TryGetValue(currentLanguage, out string mappingValue))
                {
                    culture = mappingValue;
                }
                else
                {
                    // With no dictionary hit, only a zh prefix changes the result, to zh-hans;
                    // de-AT keeps de from the first step.
                    currentLanguage = currentLanguage.Split('-')[0];
                    if (currentLanguage == "zh")
                    {
                        culture = "zh-hans";
                    }
                }
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogMessage(LogSeverity.Error, "Exception while getting current culture: " + ex.Message);
            }

            return culture;
        }
        /// <summary>
        /// Parses a value from a JSON object with a default fallback.
        /// </summary>
        public static T ParseValue<T>(this JToken obj, string key, T defaultValue)
        {
            // A missing key returns defaultValue without logging. A value that fails to convert to
            // T is logged and also yields defaultValue.
            if (obj[key] == null) return defaultValue;
            try
            {
                return obj[key].ToObject<T>();
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogError($"Error parsing value for key '{key}': {ex.Message}", nameof(ParseValue));
                return defaultValue;
            }
        }

        /// <summary>
        /// Parses with TryConvertToTimeSpan, then clamps the result to minTimeSpan and, when given,
        /// to maxTimeSpan; PT10S with a one-minute minimum becomes one minute. The maximum is
        /// applied last, so if minTimeSpan exceeds maxTimeSpan the maximum wins. A fallback default
        /// also passes through the clamp.
        /// </summary>
        public static TimeSpan TryConvertToTimeSpanWithBounds(string duration, TimeSpan defaultTimeSpan, TimeSpan minTimeSpan,
                                                             TimeSpan? maxTimeSpan = null, string paramName = "")
        {
            TimeSpan result = TryConvertToTimeSpan(duration, defaultTimeSpan, paramName);

            if (result < minTimeSpan)
            {
                PluginHostSingleton.LogDebug($"TimeSpan value for {paramName} ({XmlConvert.ToString(result)}) is below minimum ({XmlConvert.ToString(minTimeSpan)}). Using minimum value.", nameof(TryConvertToTimeSpanWithBounds));
                result = minTimeSpan;
            }

            if (maxTimeSpan.HasValue && result > maxTimeSpan.Value)
            {
                PluginHostSingleton.LogDebug($"TimeSpan value for {paramName} ({XmlConvert.ToString(result)}) exceeds maximum ({XmlConvert.ToString(maxTimeSpan.Value)}). Using maximum value.", nameof(TryConvertToTimeSpanWithBounds));
                result = maxTimeSpan.Value;
            }

            return result;
        }


        /// <summary>
        /// Parses TimeSpan values from strings with fallback to default.
        /// </summary>
        public static TimeSpan TryConvertToTimeSpan(string duration, TimeSpan defaultTimeSpan, string paramName = "")
        {
            // Only strings beginning with an upper-case P go to XmlConvert as ISO 8601 durations,
            // so PT30M gives 30 minutes. Anything else, including null, empty or a negative -PT5M,
            // returns defaultTimeSpan. A malformed duration such as PTXM is logged and also gives
            // the default.
            TimeSpan result = defaultTimeSpan;
            if (!string.IsNullOrEmpty(duration) && duration.StartsWith("P"))
            {
                try
                {
                    result = XmlConvert.ToTimeSpan(duration);
                }
                catch (FormatException ex)
                {
                    PluginHostSingleton.LogDebug($"Invalid TimeSpan format: {paramName}. Using default value {XmlConvert.ToString(defaultTimeSpan)}. Exception: {ex.Message}", nameof(TryConvertToTimeSpan));
                }
                catch (Exception ex)
                {
                    PluginHostSingleton.LogDebug($"Unexpected error while parsing TimeSpan: {paramName}. Using default value {XmlConvert.ToString(defaultTimeSpan)}. Exception: {ex.Message}", nameof(TryConvertToTimeSpan));
                }
            }
            else
            {
                PluginHostSingleton.LogDebug($"Invalid TimeSpan format: {paramName}. Using default value {XmlConvert.ToString(defaultTimeSpan)}", nameof(TryConvertToTimeSpan));
            }
            return result;
        }

        /// <summary>
        /// Parses a date from a string with a specific format.
        /// </summary>
        public static DateTime ParseDate(string date, string format, DateTime defaultValue)
        {
            try
            {
                // The string must match format exactly under the invariant culture. A mismatch or
                // a null date returns defaultValue without logging; only an exception reaches the
                // log.
                return DateTime.TryParseExact(date, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime result)
                    ? result : defaultValue;
            }
            catch
            {
                PluginHostSingleton.LogError($"Error parsing date '{date}' with format '{format}'", nameof(ParseDate));
                return defaultValue;
            }
        }
        /// <summary>
        /// Returns the SHA-256 of the UTF-8 bytes as 64 lowercase hex digits, so BitConverter's
        /// "AB-0F-..." becomes "ab0f...". Null or empty input returns null instead of a hash.
        /// </summary>
        public static string ComputeHash(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return null;
            }
            using (var sha256 = System.Security.Cryptography.SHA256.Create())
            {
                var bytes = System.Text.Encoding.UTF8.GetBytes(input);
                var hash = sha256.ComputeHash(bytes);
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Method to check if Windows session is locked/inactive or not
        /// </summary>
        /// <returns></returns>
        public static bool IsSessionLocked()
        {
            // Get the active session ID
            uint sessionId = WTSGetActiveConsoleSessionId();

            if (sessionId == 0xFFFFFFFF)
            {
                // No active console session (e.g., user logged out or on lock screen)
                return true;
            }

            // Only a flags value equal to this constant counts as unlocked; any other value, zero
            // included, is treated as locked.
            const uint SESSIONSTATE_UNLOCK = 0x00000001;

            IntPtr buffer;
            int bytesReturned;

            bool success = WTSQuerySessionInformationW(
                WTS_CURRENT_SERVER_HANDLE,
                (int)sessionId,
                WTS_INFO_CLASS.WTSSessionInfoEx,
                out buffer,
                out bytesReturned);

            // The returned size must cover at least the managed WTSINFOEXW layout before it is
            // read. Like every other failure here, a shortfall answers true.
            if (!success || bytesReturned < Marshal.SizeOf(typeof(WTSINFOEXW)))
            {
                // Query failed or buffer too small — assume locked
                return true;
            }

            try
            {
                // Copies the leading bytes of the native buffer into the managed struct. The
                // buffer itself stays native until the finally block frees it.
                WTSINFOEXW sessionInfo = Marshal.PtrToStructure<WTSINFOEXW>(buffer);

                // Reading Level1 from any other level would interpret unrelated bytes.
                if (sessionInfo.Level != 1) // Check we got Level 1 info
                {
                    return true;
                }

                uint sessionFlags = sessionInfo.Data.Level1.SessionFlags;

                // Check if the session is unlocked
                if (sessionFlags == SESSIONSTATE_UNLOCK)
                {
                    return false; // Session is unlocked
                }
                else
                {
                    return true; // Session is locked or inactive
                }
            }
            catch
            {
                return true; // If something fails, assume locked for safety
            }
            finally
            {
                // Runs on every exit from the try, including through the catch, so a buffer that
                // was read is always released.
                WTSFreeMemory(buffer);
            }
        }
    }
}
