/*
 * Reads protection status from the McAfee SDK DLL that has to sit beside this assembly and turns
 * its XML into tag values. TryReadMcafeeSdkTags checks and loads the DLL, binds three exports and
 * calls them in the order register, initialize, get-status. It copies the returned BSTR into a
 * string, frees the BSTRs and the module, and passes the text to McafeeProtectionStatusXmlParser.
 * The parser rewrites one malformed closing-tag pattern and fills a days-since-expiry tag on its
 * own. It then maps the trial and package-id attributes to a subscription type and a product type,
 * recording the reason when either mapping fails.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using Evritra.MessagingPlugin.Mcafee;

namespace Evritra.MessagingPlugin.Mcafee
{
    using PluginUtilities = global::PluginUtilities;

    /// <summary>
    /// Loads the McAfee OEM SDK DLL by absolute path (same folder as this assembly), resolves only the required exports,
    /// reads protection status XML, and delegates parsing/mapping to <see cref="McafeeProtectionStatusXmlParser"/> — no C++/CLI.
    /// </summary>
    internal sealed class McafeeProtectionStatusReader : IMcafeeProtectionStatusReader
    {
        /// <summary>
        /// Path-qualified loads avoid planting a same-named DLL earlier in the standard DLL search order (CWE-427).
        /// LOAD_LIBRARY_SEARCH_DEFAULT_DIRS is not used alone because it can still consult PATH / CWD-style locations.
        /// </summary>
        private const uint LoadLibrarySearchDllLoadDir = 0x00000100;
        private const uint LoadLibrarySearchDefaultDirs = 0x00001000;

        /// <summary>
        /// SDK exports return 32-bit HRESULTs (int); only exactly zero counts as success, so S_FALSE (1)
        /// is treated as a failure.
        /// </summary>
        private const int HresultSOk = 0;

        private readonly global::PluginUtilities.CVHelper _cvHelper;

        /// <summary>
        /// Leaving the helper out stores null, and TryReadMcafeeSdkTags then skips the
        /// CheckIfTrusted step entirely.
        /// </summary>
        public McafeeProtectionStatusReader(global::PluginUtilities.CVHelper cvHelper = null)
        {
            _cvHelper = cvHelper;
        }

        /// <summary>
        /// Returns true only when the DLL exists, passes the optional helper check, loads, exposes
        /// all three exports, and the get-status call returns exactly zero with non-blank XML that
        /// the parser loads. Even then tags can carry SegmentationValid false. On each false return
        /// sdkErrorMessage names the step that stopped it.
        /// </summary>
        public bool TryReadMcafeeSdkTags(out McafeeProtectionXmlTags tags, out string sdkErrorMessage)
        {
            tags = default(McafeeProtectionXmlTags);
            sdkErrorMessage = null;

            // The DLL path is built from this assembly's own location rather than the working
            // directory; Location is empty for an assembly loaded from bytes, which ends the
            // method here.
            string assemblyLocation = typeof(McafeeProtectionStatusReader).Assembly.Location ?? string.Empty;
            if (string.IsNullOrEmpty(assemblyLocation) || !Path.IsPathRooted(assemblyLocation))
            {
                sdkErrorMessage = "MessagingPlugin assembly location is missing or not an absolute path; cannot resolve McSysSecCheck.dll.";
                PluginUtilities.PluginHostSingleton.LogError(sdkErrorMessage, nameof(TryReadMcafeeSdkTags));
                return false;
            }

            string pluginDirectory = Path.GetDirectoryName(assemblyLocation) ?? string.Empty;
            if (string.IsNullOrEmpty(pluginDirectory))
            {
                sdkErrorMessage = "MessagingPlugin assembly has no containing directory; cannot resolve McSysSecCheck.dll.";
                PluginUtilities.PluginHostSingleton.LogError(sdkErrorMessage, nameof(TryReadMcafeeSdkTags));
                return false;
            }

            // Only this exact file name in the plugin's own folder is considered.
            string candidateMcafeeSdkDllPath = Path.Combine(pluginDirectory, "McSysSecCheck.dll");
            if (!File.Exists(candidateMcafeeSdkDllPath))
            {
                sdkErrorMessage = "McSysSecCheck.dll not found next to MessagingPlugin: " + candidateMcafeeSdkDllPath;
                PluginUtilities.PluginHostSingleton.LogError(sdkErrorMessage, nameof(TryReadMcafeeSdkTags));
                return false;
            }

            if (_cvHelper != null && !_cvHelper.CheckIfTrusted(candidateMcafeeSdkDllPath))
            {
                sdkErrorMessage = "McSysSecCheck.dll failed certificate trust check: " + candidateMcafeeSdkDllPath;
                PluginUtilities.PluginHostSingleton.LogError(sdkErrorMessage, nameof(TryReadMcafeeSdkTags));
                return false;
            }

            // LoadLibraryEx accepts the DLL-load-dir flag only with a fully qualified path, which
            // is why a rooted assembly location is required above; the combined flags let the
            // DLL's dependencies resolve from its own folder and the default directories.
            uint loadFlags = LoadLibrarySearchDllLoadDir | LoadLibrarySearchDefaultDirs;
            IntPtr hMod = LoadLibraryEx(candidateMcafeeSdkDllPath, IntPtr.Zero, loadFlags);
            if (hMod == IntPtr.Zero)
            {
                // The code is read right after the failing call; SetLastError on the import is
                // what makes it available to GetLastWin32Error.
                int win32LoadError = Marshal.GetLastWin32Error();
                sdkErrorMessage = "LoadLibraryEx failed for McSysSecCheck.dll (Win32 " + win32LoadError + ").";
                PluginUtilities.PluginHostSingleton.LogError(sdkErrorMessage, nameof(TryReadMcafeeSdkTags));
                return false;
            }

            // From here on the module is loaded, so the outer finally releases it on every exit
            // from this block, whether by return or by exception.
            try
            {
                IntPtr registerPtr = GetProcAddress(hMod, "RegisterAppWithMcAfeeOEMKit");
                IntPtr initPtr = GetProcAddress(hMod, "InitSecurityFramework");
                IntPtr getPtr = GetProcAddress(hMod, "GetMcAfeeProtectionStatusEx");

                // All three exports are required, and the message names each one that resolved to
                // zero.
                if (registerPtr == IntPtr.Zero || initPtr == IntPtr.Zero || getPtr == IntPtr.Zero)
                {
                    int exportLoadError = Marshal.GetLastWin32Error();
                    string missing = string.Empty;
                    if (registerPtr == IntPtr.Zero)
                    {
                        missing += " RegisterAppWithMcAfeeOEMKit";
                    }

                    if (initPtr == IntPtr.Zero)
                    {
                        missing += " InitSecurityFramework";
                    }

                    if (getPtr == IntPtr.Zero)
                    {
                        missing += " GetMcAfeeProtectionStatusEx";
                    }

                    sdkErrorMessage = "McAfee SDK exports could not be resolved in McSysSecCheck.dll:" + missing + " (Win32 " + exportLoadError + ", DLL " + candidateMcafeeSdkDllPath + ").";
                    PluginUtilities.PluginHostSingleton.LogError(sdkErrorMessage, nameof(TryReadMcafeeSdkTags));
                    return false;
                }

                // These delegates call into the loaded module, so they are valid only while hMod
                // stays loaded and are not kept beyond this method.
                var register = (PfnRegisterAppWithMcAfeeOemKit)Marshal.GetDelegateForFunctionPointer(registerPtr, typeof(PfnRegisterAppWithMcAfeeOemKit));
                var init = (PfnInitSecurityFramework)Marshal.GetDelegateForFunctionPointer(initPtr, typeof(PfnInitSecurityFramework));
                var getStatus = (PfnGetMcAfeeProtectionStatusEx)Marshal.GetDelegateForFunctionPointer(getPtr, typeof(PfnGetMcAfeeProtectionStatusEx));

                // Register and Init results are only logged: a non-zero HRESULT from either one
                // does not stop the status query.
                int hrRegister = register("YOUR_MCAFEE_OEM_APP_ID");
                if (hrRegister != HresultSOk)
                {
                    PluginUtilities.PluginHostSingleton.LogDebug($"RegisterAppWithMcAfeeOEMKit returned 0x{hrRegister:X} (continuing).", nameof(TryReadMcafeeSdkTags));
                }

                int hrInit = init();
                if (hrInit != HresultSOk)
                {
                    PluginUtilities.PluginHostSingleton.LogDebug($"InitSecurityFramework returned 0x{hrInit:X} (continuing).", nameof(TryReadMcafeeSdkTags));
                }

                // Both outputs are BSTR pointers that this method frees after a zero result; the
                // promotion statistics value is never read but is still released.
                int hrGet = getStatus(out IntPtr protectionStatusBstr, out IntPtr promotionStatisticsBstr);
                try
                {
                    if (hrGet != HresultSOk)
                    {
                        sdkErrorMessage = $"GetMcAfeeProtectionStatusEx failed (HRESULT 0x{hrGet:X}).";
                        PluginUtilities.PluginHostSingleton.LogError(sdkErrorMessage, nameof(TryReadMcafeeSdkTags));
                        return false;
                    }

                    if (protectionStatusBstr == IntPtr.Zero)
                    {
                        sdkErrorMessage = "GetMcAfeeProtectionStatusEx returned a null protection status BSTR.";
                        PluginUtilities.PluginHostSingleton.LogError(sdkErrorMessage, nameof(TryReadMcafeeSdkTags));
                        return false;
                    }

                    string combinedProtectionXml = Marshal.PtrToStringBSTR(protectionStatusBstr);
                    if (string.IsNullOrWhiteSpace(combinedProtectionXml))
                    {
                        sdkErrorMessage = "GetMcAfeeProtectionStatusEx returned empty protection status XML.";
                        PluginUtilities.PluginHostSingleton.LogError(sdkErrorMessage, nameof(TryReadMcafeeSdkTags));
                        return false;
                    }

                    if (!McafeeProtectionStatusXmlParser.TryParseCombined(combinedProtectionXml, out tags))
                    {
                        sdkErrorMessage = "Failed to parse McAfee protection status XML.";
                        PluginUtilities.PluginHostSingleton.LogError(sdkErrorMessage, nameof(TryReadMcafeeSdkTags));
                        return false;
                    }

                    return true;
                }
                finally
                {
                    // BSTRs are freed only after a zero HRESULT, and only after PtrToStringBSTR
                    // has copied the status text into a managed string.
                    if (hrGet == HresultSOk)
                    {
                        if (protectionStatusBstr != IntPtr.Zero)
                        {
                            Marshal.FreeBSTR(protectionStatusBstr);
                        }

                        if (promotionStatisticsBstr != IntPtr.Zero)
                        {
                            Marshal.FreeBSTR(promotionStatisticsBstr);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from delegate creation or the native calls become a false result
                // carrying the exception message.
                sdkErrorMessage = ex.Message;
                PluginUtilities.PluginHostSingleton.LogError("McAfee SDK interop error: " + ex.Message, nameof(TryReadMcafeeSdkTags));
                return false;
            }
            finally
            {
                // FreeLibrary runs last, after the inner finally has already released the BSTRs.
                FreeLibrary(hMod);
            }
        }

        /// <summary>
        /// CharSet.Unicode binds the wide-character LoadLibraryEx, and DefaultDllImportSearchPaths
        /// makes kernel32 itself resolve from System32.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern IntPtr LoadLibraryEx(string lpFileName, IntPtr hFile, uint dwFlags);

        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern bool FreeLibrary(IntPtr hLibModule);

        /// <summary>
        /// GetProcAddress only takes ANSI export names, hence CharSet.Ansi.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern IntPtr GetProcAddress(IntPtr hModule, string lpProcName);

        /// <summary>
        /// The application id is marshaled as a BSTR that the marshaler allocates for the call and
        /// releases afterwards.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int PfnRegisterAppWithMcAfeeOemKit([MarshalAs(UnmanagedType.BStr)] string applicationId);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int PfnInitSecurityFramework();

        /// <summary>
        /// Both outputs stay raw pointers so the caller decides when each BSTR is freed.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int PfnGetMcAfeeProtectionStatusEx(out IntPtr protectionStatus, out IntPtr promotionStatistics);
    }

    /// <summary>
    /// Turns the SDK's combined status XML into McafeeProtectionXmlTags without throwing; each
    /// helper reports failure through a false return.
    /// </summary>
    internal static class McafeeProtectionStatusXmlParser
    {
        /// <summary>Maps packagedetails@package-Id to the canonical product type.</summary>
        private static readonly System.Collections.Generic.IReadOnlyDictionary<string, string> PackageIdToProductType =
            new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "430", "LiveSafe" },
                { "663", "Advanced" },
                { "665", "Premium" },
            };

        /// <summary>
        /// A true result only means the XML loaded; whether segmentation succeeded is in
        /// tags.SegmentationValid, with the reason in SegmentationError. The days tag is filled
        /// first and on its own, so it can be set while segmentation fails. Checks stop at the
        /// first of: trial attribute missing, trial empty, package id missing, package id unknown.
        /// </summary>
        internal static bool TryParseCombined(string protectionStatusXml, out McafeeProtectionXmlTags tags)
        {
            tags = default(McafeeProtectionXmlTags);
            tags.DaysSinceExpiryTagValue = null;

            if (string.IsNullOrWhiteSpace(protectionStatusXml))
            {
                return false;
            }

            try
            {
                string sanitized = SanitizeMalformedNestingIfNeeded(protectionStatusXml.Trim());
                // A null XmlResolver keeps LoadXml from fetching external DTDs or entities
                // referenced by the document.
                var doc = new System.Xml.XmlDocument() { XmlResolver = null };
                doc.LoadXml(sanitized);

                // The '//' XPath finds the element at any depth and returns the first match;
                // element names here are case-sensitive.
                System.Xml.XmlNode expiryNode = doc.SelectSingleNode("//mcafeeSubscriptionstatus/expirydetails");
                string daysSinceExpiry = expiryNode?.Attributes?["days-since-expiry"]?.Value?.Trim();
                string daysLeft = expiryNode?.Attributes?["days-left"]?.Value?.Trim();
                if (TryBuildDaysSinceExpiryTagValue(daysSinceExpiry, daysLeft, out string daysSinceExpiryTag))
                {
                    tags.DaysSinceExpiryTagValue = daysSinceExpiryTag;
                }

                if (expiryNode?.Attributes?["trial"] == null)
                {
                    tags.SegmentationValid = false;
                    tags.SegmentationError = "expirydetails@trial is missing; cannot map SubscriptionType.";
                    return true;
                }

                string trialValue = expiryNode.Attributes["trial"].Value?.Trim() ?? string.Empty;
                if (!TryMapSubscriptionType(trialValue, out string subscriptionType))
                {
                    tags.SegmentationValid = false;
                    tags.SegmentationError = "trial value could not be mapped to Paid or Trial.";
                    return true;
                }

                System.Xml.XmlNode packageNode = doc.SelectSingleNode("//mcafeeSubscriptionstatus/packagedetails");
                string packageId = GetPackageIdAttribute(packageNode);
                if (string.IsNullOrEmpty(packageId))
                {
                    tags.SegmentationValid = false;
                    tags.SegmentationError = "packagedetails@package-Id (or packageId) is missing; cannot map ProductType.";
                    return true;
                }

                if (!TryMapProductTypeByPackageId(packageId, out string productType))
                {
                    tags.SegmentationValid = false;
                    tags.SegmentationError = "package-Id could not be mapped to LiveSafe, Premium, or Advanced.";
                    return true;
                }

                tags.SegmentationValid = true;
                tags.Segmentation = new McafeeSegmentationData(subscriptionType, productType);
                return true;
            }
            catch (Exception)
            {
                // XML that fails to load, or any other exception, gives false, which
                // TryParseSegmentation reports as empty or invalid XML.
                return false;
            }
        }

        /// <summary>
        /// Uses days-since-expiry as is when it is a non-zero integer, otherwise the negated
        /// days-left, so remaining days come out negative. For example, '12' gives '12' whatever
        /// days-left is, '0' with days-left '30' gives '-30', and '0' with days-left missing or
        /// non-numeric returns false, as does a missing days-since-expiry.
        /// </summary>
        internal static bool TryBuildDaysSinceExpiryTagValue(string daysSinceExpiry, string daysLeft, out string tagValue)
        {
            tagValue = null;
            // NumberStyles.Integer allows surrounding whitespace and a leading sign, and invariant
            // culture keeps parsing independent of the machine locale.
            if (string.IsNullOrEmpty(daysSinceExpiry) || !int.TryParse(daysSinceExpiry, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsedDaysSinceExpiry))
            {
                return false;
            }

            if (parsedDaysSinceExpiry != 0)
            {
                tagValue = parsedDaysSinceExpiry.ToString(CultureInfo.InvariantCulture);
                return true;
            }

            if (string.IsNullOrEmpty(daysLeft) || !int.TryParse(daysLeft, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsedDaysLeft))
            {
                return false;
            }

            tagValue = (-parsedDaysLeft).ToString(CultureInfo.InvariantCulture);
            return true;
        }

        /// <summary>
        /// For callers that need only segmentation: it fails both when the XML does not load and
        /// when TryParseCombined marked segmentation invalid, passing that reason on.
        /// </summary>
        internal static bool TryParseSegmentation(
            string protectionStatusXml,
            out McafeeSegmentationData data,
            out string errorMessage)
        {
            data = default(McafeeSegmentationData);
            errorMessage = null;

            if (!TryParseCombined(protectionStatusXml, out McafeeProtectionXmlTags tags))
            {
                errorMessage = "Empty or invalid protection status XML from McAfee SDK.";
                return false;
            }

            if (!tags.SegmentationValid)
            {
                errorMessage = tags.SegmentationError ?? "Unmapped McAfee segmentation data.";
                return false;
            }

            data = tags.Segmentation;
            return true;
        }

        /// <summary>
        /// Only the exact text '0' gives Paid, so '1', 'true' or ' 0' with a space all give Trial;
        /// null or empty returns false.
        /// </summary>
        internal static bool TryMapSubscriptionType(string trialAttributeValue, out string canonical)
        {
            canonical = null;
            if (string.IsNullOrEmpty(trialAttributeValue))
            {
                return false;
            }

            if (trialAttributeValue == "0")
            {
                canonical = "Paid";
                return true;
            }

            // Any other value: non-paid
            canonical = "Trial";
            return true;
        }

        /// <summary>
        /// Some OEM payloads nest sections incorrectly, e.g. <c>&lt;/mcafeeApplicationstatus&gt;&lt;/mcafeeprotectionstatus&gt;&lt;/mcafeeApplicationstatus&gt;&lt;promotionstatistics&gt;</c>.
        /// This removes the extra <c>&lt;/mcafeeprotectionstatus&gt;</c> when that pattern is present and followed by <c>promotionstatistics</c>.
        /// Does not correct other malformed combinations.
        /// </summary>
        private static string SanitizeMalformedNestingIfNeeded(string xmlString)
        {
            if (string.IsNullOrWhiteSpace(xmlString))
            {
                return string.Empty;
            }

            const string invalidNestedClosings = @"</mcafeeApplicationstatus>\s*</mcafeeprotectionstatus>\s*</mcafeeApplicationstatus>\s*<promotionstatistics";
            const string properNestedClosings = "</mcafeeApplicationstatus><promotionstatistics";

            // The pattern tolerates whitespace between the tags and ignores case, and every
            // occurrence is replaced; text without it comes back unchanged apart from trimming.
            return System.Text.RegularExpressions.Regex.Replace(
                xmlString.Trim(),
                invalidNestedClosings,
                properNestedClosings,
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// Prefers package-Id and falls back to packageId only when the first attribute is absent,
        /// matching attribute names case-sensitively; a missing node, missing attributes or both
        /// names absent give an empty string.
        /// </summary>
        private static string GetPackageIdAttribute(System.Xml.XmlNode packageNode)
        {
            if (packageNode?.Attributes == null)
            {
                return string.Empty;
            }

            string id = packageNode.Attributes["package-Id"]?.Value?.Trim()
                        ?? packageNode.Attributes["packageId"]?.Value?.Trim();
            return id ?? string.Empty;
        }

        /// <summary>
        /// Trims and looks the id up ignoring case, so ' 663 ' maps to Advanced, while an unknown
        /// id such as '999' returns false with canonical null.
        /// </summary>
        internal static bool TryMapProductTypeByPackageId(string packageId, out string canonical)
        {
            canonical = null;
            if (string.IsNullOrWhiteSpace(packageId))
            {
                return false;
            }

            return PackageIdToProductType.TryGetValue(packageId.Trim(), out canonical);
        }
    }
}
