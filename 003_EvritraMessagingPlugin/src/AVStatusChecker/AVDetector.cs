/*
 * Queries the local machine's SecurityCenter2 WMI namespace for antivirus products and turns them
 * into a dictionary of boolean tags. The public UpdateAVStatus runs the query and hands wrapped
 * results to the internal overload. That overload clears the dictionary, seeds the Norton and
 * McAfee installed tags as false, then sets tags by matching each product's display name.
 * GetAVStatus returns that same dictionary instance, so callers see it change on the next update.
 * Errors are logged at debug level and swallowed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using PluginUtilities;

namespace Evritra.MessagingPlugin.AVStatusChecker
{
    public class AVDetector
    {
        public static readonly string AvNortonInstalledTag = "Device.Software.Av.Norton.Installed";
        public static readonly string AvMcafeeInstalledTag = "Device.Software.Av.Mcafee.Installed";
        public static readonly string AvNortonActiveTag = "Device.Software.Av.Norton.Active";
        public static readonly string AvMcafeeActiveTag = "Device.Software.Av.Mcafee.Active";
        public static readonly string AvWindowsDefenderActiveTag = "Device.Software.Av.Defender.Active";
        public static readonly string AvFreewareInstalledTag = "Device.Software.Av.FreewareAv.installed";

        /// <summary>
        /// A tag missing from this map is unknown rather than false: only the two installed tags
        /// are seeded, while the active, Defender and freeware tags appear only when a matching
        /// product is found.
        /// </summary>
        private Dictionary<string, bool> _InstalledAVs = new Dictionary<string, bool>();

        public void UpdateAVStatus()
        {
            string scope = @"\\" + Environment.MachineName + @"\root\SecurityCenter2";
            try
            {
                using (var searcher = new ManagementObjectSearcher(scope, "SELECT * FROM AntivirusProduct"))
                using (var results = searcher.Get())
                {
                    // Select is lazy, so each object is wrapped only as the inner overload's loop
                    // enumerates it, after the reset; a failure during that loop is caught there
                    // and leaves whatever tags were set so far.
                    var managementObjectWrappers = results.Cast<ManagementObject>().Select(mo => new ManagementObjectWrapper(mo));
                    UpdateAVStatus(managementObjectWrappers);
                }
            }
            catch (Exception e)
            {
                PluginHostSingleton.LogDebug("Exception: " + e.Message, "UpdateAVStatus");
            }
        }

        internal void UpdateAVStatus(IEnumerable<IManagementObjectWrapper> wrappers)
        {
            try
            {
                // Reset runs before enumeration, so a query that returns no products leaves just
                // the two installed tags, both false.
                ResetAvStatus(_InstalledAVs);
                foreach (var avProduct in wrappers)
                {
                    // The branches are tried in order and the first match wins, so a name
                    // containing both "norton" and "panda" only sets the Norton tags; a null or
                    // empty name matches none.
                    string avName = avProduct.DisplayName;
                    PluginHostSingleton.LogDebug("av name " + avName + " ", "UpdateAVStatus");
                    // For example, a state of 4352 (0x1100) has the bit set and counts as active,
                    // while 256 (0x0100) does not.
                    bool isActive = (avProduct.ProductState & 4096) != 0; // Check if the product state indicates it's active on 12th bit 
                    // set the corresponding installed and active av status if installed av is Norton, Mcafee, Windows Defender
                    if (!string.IsNullOrEmpty(avName) && avName.ToLower().Contains("norton"))
                    {
                        PluginHostSingleton.LogDebug("norton is installed", "UpdateAVStatus");
                        _InstalledAVs[AvNortonInstalledTag] = true;
                        // With several Norton products, the last one enumerated decides the active
                        // tag.
                        _InstalledAVs[AvNortonActiveTag] = isActive;
                    }
                    else if (!string.IsNullOrEmpty(avName) && avName.ToLower().Contains("mcafee"))
                    {
                        PluginHostSingleton.LogDebug("mcafee is installed", "UpdateAVStatus");
                        _InstalledAVs[AvMcafeeInstalledTag] = true;
                        _InstalledAVs[AvMcafeeActiveTag] = isActive;
                    }
                    else if (!string.IsNullOrEmpty(avName) && avName.ToLower().Contains("windows defender"))
                    {
                        PluginHostSingleton.LogDebug("windows defender is installed", "UpdateAVStatus");
                        // Defender only gets an active tag; nothing records it as installed.
                        _InstalledAVs[AvWindowsDefenderActiveTag] = isActive;
                    }
                    // Detects if known freeware av brands are installed and sets value as freeware
                    else if (!string.IsNullOrEmpty(avName) && (avName.ToLower().Contains("bitdefender") ||
                        avName.ToLower().Contains("malwarebytes") ||
                        avName.ToLower().Contains("panda")))
                    {
                        PluginHostSingleton.LogDebug(avName + " freeware is installed", "UpdateAVStatus");
                        // The tag tells that a freeware product is present, active or not; the
                        // first one found sets it.
                        if (!_InstalledAVs.ContainsKey(AvFreewareInstalledTag))
                        {
                            _InstalledAVs.Add(AvFreewareInstalledTag, true);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                PluginHostSingleton.LogDebug("Exception: " + e.Message, "UpdateAVStatus");
            }
        }

        private void ResetAvStatus(Dictionary<string, bool> installedAVs)
        {
            _InstalledAVs.Clear();
            _InstalledAVs.Add(AvNortonInstalledTag, false);
            _InstalledAVs.Add(AvMcafeeInstalledTag, false);
        }

        public Dictionary<string, bool> GetAVStatus()
        {
            return _InstalledAVs;
        }
    }
}
