/*
 * Resolves which display limits apply to a message category: while the device is within the OOBE
 * observation window, global OOBE settings replace the category's display count and spacing;
 * otherwise the category's own values are used. IsValidDisplayCategory maps a category name to its
 * configured DisplayCategory, which a caller then passes to GetActiveDisplayPolicyFields. That
 * method asks IsWithinOobePeriod, which compares the days since OOBE from CustomTags with the
 * global observation period, and builds a DisplayPolicyFields from the chosen source. Settings are
 * read from AppSetting through UtilityProvider on every call, and durations are ISO 8601 strings
 * parsed with XmlConvert against the min, max and default constants on GlobalDisplayPolicy.
 */
using System;
using System.Xml;
using Evritra.MessagingPlugin.Utils;
using PluginUtilities;

namespace Evritra.MessagingPlugin.Providers
{
    /// <summary>
    /// The resolved policy for one category, filled only by GetActiveDisplayPolicyFields. Spacing
    /// holds an XmlConvert duration string such as "P1D" in OOBE mode, and the category's own
    /// spacing string, copied verbatim, otherwise.
    /// </summary>
    public class DisplayPolicyFields
    {
        public string WindowPeriod { get; set; }
        public string Spacing { get; set; }
        /// <summary>
        /// In OOBE mode this comes from the global OOBE count or its default constant; otherwise it
        /// comes from the category.
        /// </summary>
        public int WindowMaxDisplayCount { get; set; }
        public string OobeDelay { get; set; }
        public bool Disable { get; set; }
        /// <summary>
        /// True exactly when the count and spacing were taken from the OOBE branch.
        /// </summary>
        public bool IsOOBEMode { get; set; }
    }

    public class DisplayPolicyProvider : IDisplayPolicyProvider
    {
        /// <summary>
        /// Checks if the current time is within the OOBE period using the global OOBE observation period.
        /// </summary>
        bool IsWithinOobePeriod(DisplayCategory displayCategory)
        {
            try
            {
                // GetDaysSinceOobe signals an unknown OOBE date with -1, which the next check
                // turns into "not in OOBE".
                var customTags = UtilityProvider.Instance.Get<CustomTags>();
                int daysSinceOobe = customTags.GetDaysSinceOobe();

                // If OOBE date is not available, return false to use regular display policy
                if (daysSinceOobe == -1)
                {
                    PluginHostSingleton.LogDebug("OOBE date not available, defaulting to regular display policy", nameof(IsWithinOobePeriod));
                    return false;
                }

                // Check global OOBE observation period with XML-compliant conversion
                var globalDisplayPolicy = UtilityProvider.Instance.Get<AppSetting>()?.Settings?.General?.DisplayPolicy?.Global;

                // This only logs and does not return. The conversion below still runs, with a
                // possibly null setting and the default observation period as its fallback.
                if (globalDisplayPolicy == null || string.IsNullOrEmpty(globalDisplayPolicy.oobeObservationPeriod))
                {
                    PluginHostSingleton.LogDebug("Global OOBE observation period not configured, using default global policy", nameof(IsWithinOobePeriod));
                }

                // Convert string to TimeSpan using XML-compliant conversion with validation
                var minPeriod = XmlConvert.ToTimeSpan(GlobalDisplayPolicy.MinOobeObservationPeriod);
                var maxPeriod = XmlConvert.ToTimeSpan(GlobalDisplayPolicy.MaxOobeObservationPeriod);
                // The comparison below uses TimeSpan.Days, the whole-day part. With a period of
                // P7D, day 7 since OOBE still counts as inside and day 8 does not; P7DT12H also
                // yields 7 days.
                var globalOobePeriod = Utils.Utils.TryConvertToTimeSpanWithBounds(
                    globalDisplayPolicy?.oobeObservationPeriod, 
                    XmlConvert.ToTimeSpan(GlobalDisplayPolicy.DefaultOobeObservationPeriod), 
                    minPeriod, 
                    maxPeriod, 
                    nameof(globalDisplayPolicy.oobeObservationPeriod));

                // If OOBE duration is still within the specified observation period
                return daysSinceOobe <= globalOobePeriod.Days;
            }
            catch (Exception ex)
            {
                // Any failure, including unparsable bound constants or a missing CustomTags, falls
                // back to the regular policy instead of propagating.
                PluginHostSingleton.LogError($"Error evaluating OOBE period: {ex.Message}", nameof(IsWithinOobePeriod));
                return false; // Default to regular policy on error
            }
        }
        /// <summary>
        /// Returns false with a null displayCategory for any unknown name, so callers must check
        /// the result before passing the category on.
        /// </summary>
        public bool IsValidDisplayCategory(string category, out DisplayCategory displayCategory)
        {
            var appSetting = UtilityProvider.Instance.Get<AppSetting>();
            // Matching ignores case, so "Promotional" and "PROMOTIONAL" both select the
            // promotional policy; a null category matches none and is rejected.
            if (string.Equals(category, "informational", StringComparison.OrdinalIgnoreCase))
            {
                displayCategory = appSetting.Settings.General.DisplayPolicy.Informational;
            }
            else if (string.Equals(category, "promotional", StringComparison.OrdinalIgnoreCase))
            {
                displayCategory = appSetting.Settings.General.DisplayPolicy.Promotional;
            }
            else if (string.Equals(category, "functional", StringComparison.OrdinalIgnoreCase))
            {
                displayCategory = appSetting.Settings.General.DisplayPolicy.Functional;
            }
            else
            {
                PluginHostSingleton.LogDebug("Invalid DisplayCategory.", nameof(IsValidDisplayCategory));
                displayCategory = null;
                return false;
            }
            return true;
        }

        /// <summary>
        /// displayCategory must be non-null: the regular branch and the final assignments
        /// dereference it, and the OOBE branch does not catch such an exception.
        /// </summary>
        public DisplayPolicyFields GetActiveDisplayPolicyFields(DisplayCategory displayCategory)
        {

            bool useOobePolicy = IsWithinOobePeriod(displayCategory);
            var fields = new DisplayPolicyFields();

            // Determine which display policy to use
            if (useOobePolicy)
            {
                // Settings are fetched again here rather than shared with IsWithinOobePeriod, so
                // the two reads can see different configuration if it changes in between.
                var globalDisplayPolicy = UtilityProvider.Instance.Get<AppSetting>()?.Settings?.General?.DisplayPolicy?.Global;
                if (globalDisplayPolicy != null)
                {
                    // Use OOBE-specific settings from global policy
                    fields.WindowMaxDisplayCount = globalDisplayPolicy.oobeWindowMaxDisplayCount;
                    // Convert string to TimeSpan with validation and constraints
                    var minOobeObservationPeriod = XmlConvert.ToTimeSpan(GlobalDisplayPolicy.MinOobeObservationPeriod);
                    var maxOobeObservationPeriod = XmlConvert.ToTimeSpan(GlobalDisplayPolicy.MaxOobeObservationPeriod);
                    // Parsed with the same arguments as in IsWithinOobePeriod; here it serves only
                    // as the upper bound for the spacing below.
                    var oobeObservationPeriod = Utils.Utils.TryConvertToTimeSpanWithBounds(
                        globalDisplayPolicy.oobeObservationPeriod, 
                        XmlConvert.ToTimeSpan(GlobalDisplayPolicy.DefaultOobeObservationPeriod), 
                        minOobeObservationPeriod, 
                        maxOobeObservationPeriod, 
                        nameof(globalDisplayPolicy.oobeObservationPeriod));
                    
                    var minOobeWindowSpacing = XmlConvert.ToTimeSpan(GlobalDisplayPolicy.MinOobeWindowSpacing);
                    // The observation period, not a fixed maximum, is passed as the upper bound
                    // for spacing, so the allowed spacing depends on the configured observation
                    // period.
                    var oobeWindowSpacing = Utils.Utils.TryConvertToTimeSpanWithBounds(
                        globalDisplayPolicy.oobeWindowSpacing, 
                        XmlConvert.ToTimeSpan(GlobalDisplayPolicy.DefaultOobeSpacing), 
                        minOobeWindowSpacing, 
                        oobeObservationPeriod, 
                        nameof(globalDisplayPolicy.oobeWindowSpacing));
                    // Spacing is converted back to an XML duration string, for example one day
                    // becomes "P1D", so both branches hand out the same string form.
                    fields.Spacing = XmlConvert.ToString(oobeWindowSpacing);
                    fields.IsOOBEMode = true;

                    PluginHostSingleton.LogDebug(
                        $"Using OOBE display policy: MaxDisplayCount = {fields.WindowMaxDisplayCount}, " +
                        $"Spacing = {fields.Spacing}",
                        nameof(GetActiveDisplayPolicyFields));
                }
                else
                {
                    // Fallback to default values if global policy not available
                    fields.WindowMaxDisplayCount = GlobalDisplayPolicy.DefaultOobeWindowMaxDisplayCount;
                    var oobeObservationPeriod = XmlConvert.ToTimeSpan(GlobalDisplayPolicy.DefaultOobeObservationPeriod);
                    var minOobeWindowSpacing = XmlConvert.ToTimeSpan(GlobalDisplayPolicy.MinOobeWindowSpacing);
                    var defaultOobeWindowSpacing = XmlConvert.ToTimeSpan(GlobalDisplayPolicy.DefaultOobeSpacing);
                    // With no global policy, the default spacing is turned into a string and
                    // parsed back so it goes through the same bounds as a configured value.
                    var oobeWindowSpacing = Utils.Utils.TryConvertToTimeSpanWithBounds(
                        XmlConvert.ToString(defaultOobeWindowSpacing), 
                        defaultOobeWindowSpacing, 
                        minOobeWindowSpacing, 
                        oobeObservationPeriod, 
                        nameof(GlobalDisplayPolicy.DefaultOobeSpacing));
                    fields.Spacing = XmlConvert.ToString(oobeWindowSpacing);
                    fields.IsOOBEMode = true;

                    PluginHostSingleton.LogDebug(
                        $"Using default OOBE display policy: MaxDisplayCount = {fields.WindowMaxDisplayCount}, " +
                        $"Spacing = {fields.Spacing}",
                        nameof(GetActiveDisplayPolicyFields));
                }
            }
            else
            {
                // Use regular display policy from global settings
                fields.WindowMaxDisplayCount = displayCategory.windowMaxDisplayCount;
                // Copied as the raw configured string with no parsing or bounds, unlike the OOBE
                // branch.
                fields.Spacing = displayCategory.spacing;
                fields.IsOOBEMode = false;

                PluginHostSingleton.LogDebug(
                    $"Using regular display policy: MaxDisplayCount = {fields.WindowMaxDisplayCount}, " +
                    $"Spacing = {fields.Spacing}",
                    nameof(GetActiveDisplayPolicyFields));
            }

            // Non-OOBE fields are always from regular display policy
            fields.WindowPeriod = displayCategory.windowPeriod;
            // WindowPeriod, OobeDelay and Disable come from the category in both modes, so OOBE
            // mode changes only the count and the spacing.
            fields.OobeDelay = displayCategory.oobeDelay;
            fields.Disable = displayCategory.disable;

            return fields;
        }
    }
}
