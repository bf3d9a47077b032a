using Evritra.MessagingPlugin.AVStatusChecker;
using Evritra.MessagingPlugin.Common;
using Evritra.MessagingPlugin.Mcafee;
using Evritra.MessagingPlugin.Providers;
using PluginUtilities;
using PluginUtilities.Helpers;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Evritra.MessagingPlugin.Utils
{
    /// <summary>
    /// The device tags the plug-in adds to each Test-Applicability request: antivirus products
    /// (AVDetector), the McAfee subscription (McafeeWellKnownTags) and the warranty and smart tag
    /// expiry dates kept in the registry. ProcessCustomTags refreshes them.
    /// </summary>
    public class CustomTags
    {
        private readonly AVDetector _avDetector = new AVDetector();
        private readonly IMcafeeProtectionStatusReader _mcafeeReader = new McafeeProtectionStatusReader(new CVHelper());
        private readonly object _lock = new object();
        private Dictionary<string, string> _tags = new Dictionary<string, string>();

        public void ProcessCustomTags()
        {
            var tags = new Dictionary<string, string>();
            _avDetector.UpdateAVStatus();
            foreach (var av in _avDetector.GetAVStatus())
            {
                tags[av.Key] = av.Value ? "true" : "false";
            }

            if (tags.TryGetValue(AVDetector.AvMcafeeInstalledTag, out var mcafee) && mcafee == "true")
            {
                if (_mcafeeReader.TryReadMcafeeSdkTags(out var mcafeeTags, out var error))
                {
                    if (mcafeeTags.SegmentationValid)
                    {
                        tags[McafeeWellKnownTags.SubscriptionType] = mcafeeTags.Segmentation.SubscriptionType;
                        tags[McafeeWellKnownTags.ProductType] = mcafeeTags.Segmentation.ProductType;
                    }
                    if (!string.IsNullOrEmpty(mcafeeTags.DaysSinceExpiryTagValue))
                    {
                        tags[McafeeWellKnownTags.DaysSinceExpiry] = mcafeeTags.DaysSinceExpiryTagValue;
                    }
                }
            }

            var registry = UtilityProvider.Instance?.Get<MessagingRegistryManager>() ?? new MessagingRegistryManager();
            if (registry.GetWarrantyExpiryDate(out var warrantyExpiry))
            {
                tags["warranty_expiry_date"] = warrantyExpiry.ToString("s", CultureInfo.InvariantCulture);
            }
            foreach (var smartTag in new[] { Constants.RegKeySmartPerformance, Constants.RegKeySmartLock })
            {
                if (registry.GetSmartTagExpiryDate(out var expiry, smartTag))
                {
                    tags[smartTag] = expiry.ToString("s", CultureInfo.InvariantCulture);
                }
            }

            lock (_lock)
            {
                _tags = tags;
            }
            PluginHostSingleton.LogDebug($"{tags.Count} custom tag(s): {string.Join(", ", tags)}", nameof(ProcessCustomTags));
        }

        /// <summary>
        /// A copy of the tags of the last ProcessCustomTags.
        /// </summary>
        public Dictionary<string, string> AdditionalTags()
        {
            lock (_lock)
            {
                return new Dictionary<string, string>(_tags);
            }
        }

        /// <summary>
        /// Whole days since the machine's first run (OOBE), or -1 when that date is unknown.
        /// </summary>
        public int GetDaysSinceOobe()
        {
            DateTime firstRun = OOBEInformation.GetFirstRunDate();
            // An unknown date comes back as default(DateTime), or as the 1601 file time of a
            // folder that does not exist.
            if (firstRun.Year <= 1601)
            {
                return -1;
            }
            return (int)(DateTime.Now - firstRun).TotalDays;
        }
    }
}
