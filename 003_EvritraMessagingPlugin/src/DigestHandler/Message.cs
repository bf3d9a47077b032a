/*
 * Models one message from the digest: metadata, targeting criteria, initiatives and visual
 * variants. The device's variant target value from IDeviceInfoProvider is matched against each
 * variant's clamped range to pick what to show, and the chosen variant's type decides whether the
 * message is a toast or a popup. Copy deep-copies the lists so stored digests are not changed
 * through copies, and CompareTo orders messages by priority, then by creation date.
 */
using Evritra.MessagingPlugin.Common;
using Evritra.MessagingPlugin.DeviceInfo;
using Evritra.MessagingPlugin.Providers;
using Newtonsoft.Json;
using PluginUtilities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evritra.MessagingPlugin.DigestHandler
{
    public class Message : IComparable<Message>
    {
        [JsonProperty("id")]
        public Guid Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("dateCreated")]
        public DateTime DateCreated { get; set; }

        [JsonProperty("dateUpdated")]
        public DateTime DateUpdated { get; set; }

        [JsonProperty("category")]
        public string Category { get; set; }

        [JsonProperty("isSilent")]
        public bool IsSilent { get; set; }

        [JsonProperty("criteria")]
        public Criteria Criteria { get; set; }

        [JsonProperty("initiative")]
        public List<string> Initiative { get; set; }

        [JsonProperty("visualVariants")]
        public List<VisualVariant> VisualVariants { get; set; }


        /// <summary>
        /// Every member starts non-null so lists and Criteria can be used on a message built
        /// without JSON.
        /// </summary>
        public Message()
        {
            this.Id = Guid.Empty;
            this.Name = "";
            this.DateCreated = DateTime.MinValue;
            this.DateUpdated = DateTime.MinValue;
            this.Category = "";
            this.IsSilent = false;
            this.Criteria = new Criteria();
            this.Initiative = new List<string>();
            this.VisualVariants = new List<VisualVariant>();
        }


        /// <summary>
        /// Criteria copying is delegated to Criteria.Copy; the initiative list and each variant are
        /// copied so changes to the copy do not reach this message's lists.
        /// </summary>
        public Message Copy()
        {
            return new Message
            {
                Id = this.Id,
                Name = this.Name,
                DateCreated = this.DateCreated,
                DateUpdated = this.DateUpdated,
                Category = this.Category,
                IsSilent = this.IsSilent,
                Criteria = this.Criteria.Copy(),
                Initiative = new List<string>(this.Initiative),
                VisualVariants = this.VisualVariants.Select(v => v.Copy()).ToList()
            };
        }

        /// <summary>
        /// Matches against Guid.ToString(), the hyphenated lowercase form, ignoring case, so an id
        /// in braces or without hyphens is not found and gives -1.
        /// </summary>
        public int GetVisualVariantIndex(string id)
        {
            return this.VisualVariants.FindIndex(v => string.Equals(v.Id.ToString(), id, StringComparison.CurrentCultureIgnoreCase));
        }

        public VisualVariant GetVisualVariant(string id)
        {
            // Returns a copy, unlike the parameterless overload, so the caller cannot change the
            // stored variant; null when no id matches.
            return this.VisualVariants.Find(v => string.Equals(v.Id.ToString(), id, StringComparison.CurrentCultureIgnoreCase))?.Copy();
        }

        /// <summary>
        /// Clamps both ends into the default bounds, then pulls min down to max if they cross; for
        /// example (-5, 150) becomes (0, 100) and (80, 20) becomes (20, 20).
        /// </summary>
        private (int minTarget, int maxTarget) GetMinimumMaximumRangeValues(int minTarget, int maxTarget, int minDefault = 0, int maxDefault = 100)
        {
            if (minTarget < minDefault)
            {
                minTarget = minDefault;
            }
            else if (minTarget > maxDefault)
            {
                minTarget = maxDefault;
            }

            if (maxTarget < minDefault)
            {
                maxTarget = minDefault;
            }
            else if (maxTarget > maxDefault)
            {
                maxTarget = maxDefault;
            }

            if (minTarget > maxTarget)
            {
                minTarget = maxTarget;
            }

            return (minTarget, maxTarget);
        }

        /// <summary>
        /// Returns the first variant, in list order, whose clamped inclusive range contains the
        /// device value, as the stored instance rather than a copy; null when there are no
        /// variants, no provider, the value is negative, or no range matches.
        /// </summary>
        public virtual VisualVariant? GetVisualVariant()
        {
            VisualVariant? visualVariant = null;
            if (this.VisualVariants.Any())
            {
                IDeviceInfoProvider? deviceInfoProvider = UtilityProvider.Instance?.Get<IDeviceInfoProvider>();
                if (deviceInfoProvider == null)
                {
                    PluginHostSingleton.LogDebug("GetVisualVariant: IDeviceInfoProvider is null, cannot determine variant", "GetVisualVariant");
                    return null;
                }
                int abTestingValue = deviceInfoProvider.GetVariantTargetValue();
                if (abTestingValue >= 0)
                {
                    foreach (var variant in this.VisualVariants)
                    {
                        var (minValue, maxValue) = GetMinimumMaximumRangeValues(variant.TargetRangeMin, variant.TargetRangeMax);
                        // Overlapping ranges resolve to the earlier variant; a value of 50 with
                        // ranges 0–50 and 50–100 picks the first.
                        if (minValue <= abTestingValue && abTestingValue <= maxValue)
                        {
                            visualVariant = variant;
                            break;
                        }
                    }

                }
            }

            return visualVariant;
        }

        /// <summary>
        /// Unknown covers no variants, no matching variant, an empty type, an unrecognised type and
        /// any exception.
        /// </summary>
        public MessageType GetDialogType()
        {
            try
            {
                if (this.VisualVariants.Any())
                {
                    var visualVariant = this.GetVisualVariant();
                    if (visualVariant == null)
                    {
                        PluginHostSingleton.LogDebug("GetDialogType: visualVariant is null (no matching variant found)", "GetDialogType");
                        return MessageType.Unknown;
                    }
                    if (string.IsNullOrEmpty(visualVariant.Type))
                    {
                        PluginHostSingleton.LogDebug("GetDialogType: visualVariant.Type is null or empty", "GetDialogType");
                        return MessageType.Unknown;
                    }
                    // ToLower uses the current culture, so type strings are matched
                    // case-insensitively as "popup" or "toast".
                    switch (visualVariant.Type.ToLower())
                    {
                        case "popup":
                            return MessageType.Popup;
                        case "toast":
                            return MessageType.Toast;
                        default:
                            return MessageType.Unknown;
                    }
                }
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogError("Exception occured when GetDialogType: " + ex.Message, "GetDialogType");
            }
            return MessageType.Unknown;

        }

        public bool IsToastMessage() => GetDialogType() == MessageType.Toast;
        public bool IsPopupMessage() => GetDialogType() == MessageType.Popup;

        /// <summary>
        /// Logs the flag on every call.
        /// </summary>
        public bool IsSilentMessage()
        {
            PluginHostSingleton.LogDebug($"Is silent message : {IsSilent}", "IsSilentMessage");
            return IsSilent;
        }

        /// <summary>
        /// True only when at least one BaseFilter entry is non-null and non-empty; a list holding
        /// only null or empty dictionaries counts as undefined.
        /// </summary>
        public bool IsBaseFilterDefined()
        {
            bool isAvailable = false;

            if (this.Criteria?.BaseFilter == null)
            {
                return false;
            }

            if (this.Criteria.BaseFilter.Count > 0)
            {
                isAvailable = this.Criteria.BaseFilter.Any(filter => filter != null && filter.Count > 0);
            }

            return isAvailable;
        }

        /// <summary>
        /// Drops null and empty dictionaries; it reads Criteria.BaseFilter directly, so a null
        /// Criteria or BaseFilter throws instead of returning an empty list.
        /// </summary>
        public List<Dictionary<string, string>> SanitizeBaseFilterEntries()
        {
            return this.Criteria.BaseFilter.Where(dict => dict != null && dict.Count > 0).ToList();
        }

        private List<Dictionary<string, string>> SanitizeCustomFilterEntries()
        {
            return this.Criteria.CustomFilter.Where(dict => dict != null && dict.Count > 0).ToList();
        }

        /// <summary>
        /// Unlike IsBaseFilterDefined, any non-empty list counts, even if its entries are null or
        /// empty.
        /// </summary>
        public bool IsCustomFilterDefined()
        {
            return this.Criteria?.CustomFilter != null && this.Criteria.CustomFilter.Count > 0;
        }

        /// <summary>
        /// Sorting with this comparison puts higher priority first and, among equal priorities,
        /// newer DateCreated first; a null other sorts before this one.
        /// </summary>
        public int CompareTo(Message? other)
        {
            if (other == null) return 1;

            // Compare priority (higher priority is less than lower priority)
            int priorityComparison = other.Criteria.Priority.CompareTo(this.Criteria.Priority);
            if (priorityComparison != 0)
            {
                return priorityComparison;
            }

            // Compare dateCreated next
            return other.DateCreated.CompareTo(DateCreated);
        }
    }
}
