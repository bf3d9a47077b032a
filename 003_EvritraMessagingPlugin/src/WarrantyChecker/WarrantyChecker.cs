/*
 * Decides on each run whether to ask the host for fresh warranty data, and when it does, stores
 * the warranty, SmartPerformance and SmartLock expiry dates in the registry.
 * ProcessWarrantyChecker reads the stored expiry, last-check and next-check dates, turns them into
 * day counts, and matches them against fixed key-day tables or the spacing rule.
 * ShouldInvokeWarrantyApiOnProcessTag applies the same test to the two smart-tag dates. A positive
 * decision sends one host command, and the stored results and last-check date drive the next run's
 * decision.
 */
using Evritra.MessagingPlugin.DeviceInfo;
using Evritra.MessagingPlugin.Providers;
using Evritra.MessagingPlugin.Utils;
using Evritra.Udc.ClientBroker.Dotnet;
using Newtonsoft.Json;
using PluginUtilities;
using Helpers = PluginUtilities.Helpers;
using System;
using System.Linq;

namespace Evritra.MessagingPlugin.WarrantyChecker
{
    // Rules for warranty check:
    // 1. The goal is to get the expiration date and the dates for the tags the plugin manages, smart performance and smart lock. The data is shared by backend to the plugin.
    // 2. The warranty check is performed based on the warranty expiration date. It's performed periodically using the predefined schedule, see the warranty check days below.

    public class WarrantyChecker
    {
        /// <summary>
        /// Matched against whole days until warranty expiry. For example, a run 46 days before
        /// expiry fetches if the last check is at least a day old.
        /// </summary>
        private readonly int[] _warrantyCheckDefaultDays = { -44, -14, 6, 16, 46 };    // days until expiration for tigger on the 1st...5th generations
        /// <summary>
        /// Each value is one day past a default key day, and it counts only when the last check is
        /// more than one day old. Checked 10 days ago with 45 days now left, a fetch happens.
        /// Checked yesterday at 46 days left, the 45 match is refused, so the same point is not
        /// fetched twice.
        /// </summary>
        private readonly int[] _warrantyCheckNextDays = { -45, -15, 5, 15, 45 };    // days until expiration to trigger on all out of band generation (6th genenration onwards) based on nextCheckDate

        /// <summary>
        /// Smart-tag counterpart of the default days, used by ShouldInvokeWarrantyApiOnProcessTag.
        /// </summary>
        private readonly int[] _smartTagKeyDays = { 6, 16, 46 };    // days until expiration to trigger regular exp date check
        /// <summary>
        /// Accepted only when the last check is more than one day old, in the same way as the
        /// warranty next-check days.
        /// </summary>
        private readonly int[] _smartTagKeyDaysIfLastCheckIsGreaterThanOne = { 5, 15, 45 }; // days until expiration to identify where last check was > 1. if last check is > 1 this list sued to identify next key days.

        private const int JitterDays = 14;
        private const string WarrantyGetUrl = "https://supportapi.example/v2.5/warranty";
        
        /// <summary>
        /// Returns the current UTC time plus a uniformly random offset of 0 up to 1,209,600 seconds
        /// (14 days). A new Random is made on each call.
        /// </summary>
        private DateTime GetRandomUtcDateTimeWithinJitterDays()
        {
            var random = new Random();
            var jitter = TimeSpan.FromDays(JitterDays);
            double randomTotalSeconds = random.NextDouble() * jitter.TotalSeconds;
            return DateTime.UtcNow.AddSeconds(randomTotalSeconds);
        }

        /// <summary>
        /// Builds a request with a fresh Guid, the warranty endpoint, the API key and the device
        /// serial, and sends it through the host as the GetWarrantyInfoAndUpdateTagReg command. The
        /// reply is deserialized twice: first into Result, then its nested response.data string
        /// into the command response. Nothing is caught here, so a failed send or parse reaches
        /// ProcessWarrantyChecker's catch.
        /// </summary>
        protected virtual GetWarrantyInfoAndUpdateTagRegCommandResponse GetAndProcessLatestWarrantyInfo(string eServicesApiKey)
        {
            // Uses a new DeviceInfoProvider when UtilityProvider returns none.
            var providerToUse = UtilityProvider.Instance.Get<IDeviceInfoProvider>() ?? new DeviceInfoProvider();
            var request = new GetWarrantyInfoAndUpdateTagRegCommandRequest(Guid.NewGuid(), WarrantyGetUrl, eServicesApiKey, providerToUse.GetDeviceSerialNumber());
            var result = JsonConvert.DeserializeObject<Result>(PluginHostSingleton.Send("GetWarrantyInfoAndUpdateTagReg", JsonConvert.SerializeObject(request)));

            var getWarrantyInfoAndUpdateTagRegCommandResponse = JsonConvert.DeserializeObject<GetWarrantyInfoAndUpdateTagRegCommandResponse>(result.cppCliMessage.response.data);

            return getWarrantyInfoAndUpdateTagRegCommandResponse;
        }

        /// <summary>
        /// identify required spacing for warranty check based on the daysUntilExpiration which is out of defined warranty check days.
        /// </summary>
        /// <param name="daysUntilExpiration"></param>
        /// <returns></returns>
        private int GetRequiredSpacingForWarrantyCheck(int daysUntilExpiration)
        {
            // Bands by days until expiry: -50 or fewer gives int.MaxValue, -49 to 49 gives 7, 50
            // to 180 gives 90, and anything above 180 falls through to int.MaxValue. Callers test
            // daysSinceLastCheck > spacing, so MaxValue means spacing never causes a fetch.
            int requiredSpacingDays = Int32.MaxValue;

            if(daysUntilExpiration <= -50)
            {
                return requiredSpacingDays;
            }
            else if(daysUntilExpiration >= -49 && daysUntilExpiration <= 49)
            {
                // Example: with 30 days left, a last check 8 days ago passes (8 > 7), but one 7
                // days ago does not.
                return requiredSpacingDays = 7;
            }
            else if (daysUntilExpiration >= 50 && daysUntilExpiration <= 180)
            {
                // Example: with 100 days left, the last check must be more than 90 days old.
                return requiredSpacingDays = 90;
            }

            return requiredSpacingDays;
        }

        /// <summary>
        /// Returns true when a smart-tag expiry date is due for a warranty fetch, either by the
        /// smart-tag key days or by the spacing rule. Any exception is logged and treated as false.
        /// </summary>
        public bool ShouldInvokeWarrantyApiOnProcessTag(DateTime expiryDate , DateTime lastCheckDate)
        {
            try
            {
                // Both counts are TotalDays cast to int, which truncates toward zero. For example,
                // 1 day 23 hours since the last check counts as 1, and 5.9 days until expiry
                // counts as 5.
                var daysSinceLastCheck = (int)(DateTime.UtcNow - lastCheckDate).TotalDays;
                var daysUntilExpiry = (int)(expiryDate - DateTime.UtcNow).TotalDays;
                PluginHostSingleton.LogDebug($"daysUntilExpiry: {daysUntilExpiry}", nameof(ShouldInvokeWarrantyApiOnProcessTag));
                PluginHostSingleton.LogDebug($"daysSinceLastCheck: {daysSinceLastCheck}", nameof(ShouldInvokeWarrantyApiOnProcessTag));

                // Nothing is due within one full day of the last check.
                if (daysSinceLastCheck > 0)
                {
                    if (_smartTagKeyDays.Contains(daysUntilExpiry) || (daysSinceLastCheck > 1 && _smartTagKeyDaysIfLastCheckIsGreaterThanOne.Contains(daysUntilExpiry)))
                    {
                        PluginHostSingleton.LogDebug("key days matched. Eligible for warranty API call.", nameof(ShouldInvokeWarrantyApiOnProcessTag));
                        return true;
                    }

                    PluginHostSingleton.LogDebug("key days not matched. checking for spacing...", nameof(ShouldInvokeWarrantyApiOnProcessTag));

                    // Here spacing also needs more than one day since the last check. Because the
                    // smallest spacing is 7, this gives the same outcome as the warranty path,
                    // which has no such guard.
                    if (daysSinceLastCheck > 1)
                    {
                        var requiredSpacing = GetRequiredSpacingForWarrantyCheck(daysUntilExpiry);
                        PluginHostSingleton.LogDebug("daysUntilSmartExpiration not falls in warranty check days. requiredSpacing :" + requiredSpacing.ToString() + ", daysSinceLastCheck :" + daysSinceLastCheck.ToString(), nameof(ShouldInvokeWarrantyApiOnProcessTag));

                        if (daysSinceLastCheck > requiredSpacing)
                        {
                            return true;
                        }
                        else
                        {
                            PluginHostSingleton.LogDebug("daysSinceLastCheck is equal or less than requiredSpacing. hence cannot invoke warranty api", nameof(ShouldInvokeWarrantyApiOnProcessTag));
                        }
                    }
                }

                return false;
            }
            catch(Exception ex)
            {
                PluginHostSingleton.LogError($"Exception in ShouldInvokeWarrantyApiOnProcessTag: {ex}", nameof(ShouldInvokeWarrantyApiOnProcessTag));
                return false;
            }
        }

        /// <summary>
        /// This decides once per run whether to fetch warranty data, then stores the result. It
        /// fetches when any of these holds: the warranty schedule is due, the next-check date has
        /// passed, the device is in its first five days, or a smart tag is due. It does nothing at
        /// all on devices that are not Evritra devices.
        /// </summary>
        public void ProcessWarrantyChecker(int daysSinceOobe, string eServicesApiKey)
        {
            // Every failure, including the host call and date parsing, ends in the catch at the
            // bottom, which ends the run.
            try
            {
                // Captured once, so every day count and the last-check date written after a fetch
                // use the same instant.
                var currentDateTime = DateTime.UtcNow;
                bool shouldFetchLatestWarranty = false;

                PluginHostSingleton.LogDebug("ProcessWarrantyChecker triggered at currentDateTime :" + currentDateTime.ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) , nameof(ProcessWarrantyChecker));

                var providerToUse = UtilityProvider.Instance.Get<IDeviceInfoProvider>() ?? new DeviceInfoProvider();
                if (!providerToUse.IsEvritraDevice())
                {
                    PluginHostSingleton.LogDebug("Not a Evritra device, skipping warranty check.", nameof(ProcessWarrantyChecker));
                    return;
                }

                var messageRegistry = UtilityProvider.Instance.Get<MessagingRegistryManager>() ?? new MessagingRegistryManager();

                // First path: a stored warranty expiry date exists, and the decision uses it
                // together with the last-check date.
                if (messageRegistry.GetWarrantyExpiryDate(out var warrantyExpiryDate))
                {
                    // TimeSpan.Days truncates toward zero, so 6 days 23 hours gives 6 and -44.5
                    // days gives -44.
                    int daysUntilExpiration = (int)(warrantyExpiryDate - currentDateTime).Days;
                    PluginHostSingleton.LogDebug("warrantyExpiryDate found in registry. warrantyExpiryDate :" + warrantyExpiryDate.ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + ", daysUntilExpiration :" + daysUntilExpiration.ToString(), nameof(ProcessWarrantyChecker));

                    // When there is an expiry date but no last-check date, this block leaves the
                    // flag false.
                    if (messageRegistry.GetWarrantyLastCheckDate(out var lastCheckDate))
                    {
                        var daysSinceLastCheck = 0;
                        daysSinceLastCheck = (int)(currentDateTime - lastCheckDate).Days;
                        PluginHostSingleton.LogDebug("lastCheckDate found in registry. lastCheckDate :" + lastCheckDate.ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + ", daysSinceLastCheck :" + daysSinceLastCheck.ToString(), nameof(ProcessWarrantyChecker));

                        // Zero means a check ran within the last 24 hours, so neither key days nor
                        // spacing apply.
                        if (daysSinceLastCheck > 0)
                        {
                            if (_warrantyCheckDefaultDays.Contains(daysUntilExpiration) || (daysSinceLastCheck > 1 && _warrantyCheckNextDays.Contains(daysUntilExpiration)))
                            {
                                PluginHostSingleton.LogDebug("daysUntilExpiration falls in warranty check days.", nameof(ProcessWarrantyChecker));
                                shouldFetchLatestWarranty = true;
                            }
                            else
                            {
                                var requiredSpacing = GetRequiredSpacingForWarrantyCheck(daysUntilExpiration);
                                PluginHostSingleton.LogDebug("daysUntilExpiration not falls in warranty check days. requiredSpacing :" + requiredSpacing.ToString() + ", daysSinceLastCheck :" + daysSinceLastCheck.ToString(), nameof(ProcessWarrantyChecker));

                                if (daysSinceLastCheck > requiredSpacing)
                                {
                                    shouldFetchLatestWarranty = true;
                                }
                                else
                                {
                                    PluginHostSingleton.LogDebug("daysSinceLastCheck is equal or less than requiredSpacing.", nameof(ProcessWarrantyChecker));
                                }
                            }
                        }
                        else
                        {
                            PluginHostSingleton.LogDebug("Warranty check recently performed.", nameof(ProcessWarrantyChecker));
                        }
                    }
                }
                else
                {
                    PluginHostSingleton.LogDebug("warrantyExpiryDate not found in registry.", nameof(ProcessWarrantyChecker));

                    // Second path: no expiry date is stored yet, so a stored next-check date
                    // decides, and a fetch happens once it has passed.
                    if (messageRegistry.GetWarrantyNextCheckDate(out var nextCheckDate))
                    {
                        PluginHostSingleton.LogDebug("nextCheckDate found in registry, nextCheckDate :" + nextCheckDate.ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) , nameof(ProcessWarrantyChecker));

                        if (currentDateTime > nextCheckDate)
                        {
                            shouldFetchLatestWarranty = true;
                        }
                        else
                        {
                            PluginHostSingleton.LogDebug("currentDateTime is equal or less than nextCheckDate.", nameof(ProcessWarrantyChecker));
                        }
                    }
                    else
                    {
                        PluginHostSingleton.LogDebug("nextCheckDate not found in registry, daysSinceOobe :" + daysSinceOobe.ToString(), nameof(ProcessWarrantyChecker));

                        // With no next-check date, a daysSinceOobe below 5 fetches at once.
                        // Otherwise a random date up to 14 days ahead is stored and this run does
                        // not fetch, which leaves the fetch to a later run after that date.
                        if (daysSinceOobe < 5)
                        {
                            shouldFetchLatestWarranty = true;
                        }
                        else
                        {
                            nextCheckDate = GetRandomUtcDateTimeWithinJitterDays();
                            messageRegistry.SetWarrantyNextCheckDate(nextCheckDate);
                            PluginHostSingleton.LogDebug("Setting nextCheckDate :" + nextCheckDate.ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture), nameof(ProcessWarrantyChecker));
                        }
                    }
                }

                // Smart-tag checks run only when a last-check date exists. Through |= each can
                // only raise the flag, never clear a decision made above.
                if (messageRegistry.GetWarrantyLastCheckDate(out var getLastCheckDateStr))
                {
                    if(messageRegistry.GetSmartTagExpiryDate(out var messagingExpiryDate, "smartPerformance_expiry_date"))
                    {
                        PluginHostSingleton.LogDebug("SmartPerformance expiry date found. checking SmartPerformance eligibility.", nameof(ProcessWarrantyChecker));
                        shouldFetchLatestWarranty |= ShouldInvokeWarrantyApiOnProcessTag(messagingExpiryDate, getLastCheckDateStr);
                    }
                    else
                    {
                        PluginHostSingleton.LogDebug("SmartPerformance expiry date not found. Skipping SmartPerformance eligibility.", nameof(ProcessWarrantyChecker));
                    }

                    if(messageRegistry.GetSmartTagExpiryDate(out var dataBreachExpiryDate, "smartLock_expiry_date"))
                    {
                        PluginHostSingleton.LogDebug("SmartLock expiry date found. checking SmartLock eligibility.", nameof(ProcessWarrantyChecker));
                        shouldFetchLatestWarranty |= ShouldInvokeWarrantyApiOnProcessTag(dataBreachExpiryDate, getLastCheckDateStr);
                    }
                    else
                    {
                        PluginHostSingleton.LogDebug("SmartLock expiry date not found. Skipping SmartLock eligibility.", nameof(ProcessWarrantyChecker));
                    }
                }

                PluginHostSingleton.LogDebug("shouldFetchLatestWarranty -" + shouldFetchLatestWarranty.ToString(), nameof(ProcessWarrantyChecker));
                if (shouldFetchLatestWarranty)
                {
                    bool wroteToRegistrySuccessfully = false;

                    // At most one host call is made per run.
                    var commandResponse = GetAndProcessLatestWarrantyInfo(eServicesApiKey);

                    // Three outcomes. Success stores the parsed expiry and the last-check date.
                    // InvalidOrEmptyResponse stores a date from the fallback helper instead. Any
                    // other code writes nothing, so the next run sees the same conditions again.
                    if (commandResponse.WarrantyCommandResponseCode == WarrantyCommandResponseCode.Success)
                    {
                        // AdjustToUniversal converts a date that carries an offset to UTC. A
                        // string that fails to parse throws here, before anything is written.
                        var warrantyExpireDate = DateTime.Parse(commandResponse.ExpirationDate, null, System.Globalization.DateTimeStyles.AdjustToUniversal);

                        // The last-check date stored next is currentDateTime from the start of the
                        // run, not the time the response arrived.
                        messageRegistry.SetWarrantyExpiryDate(warrantyExpireDate); // Note, this is UTC DateTime

                        // We successfully retrieved the warrantyExpireDate value, so set the lastCheckDate value
                        messageRegistry.SetWarrantyLastCheckDate(currentDateTime);


                        PluginHostSingleton.LogDebug($"Warranty expiration updated to registry. Warranty expire date : {commandResponse.ExpirationDate}, daysUntilExpiration : {(warrantyExpireDate - currentDateTime).Days}", nameof(ProcessWarrantyChecker));

                    }
                    // We should move to the default 3-year warranty windows because we didn't get
                    // a valid or proper response.
                    else if (commandResponse.WarrantyCommandResponseCode == WarrantyCommandResponseCode.InvalidOrEmptyResponse)
                    {
                        PluginHostSingleton.LogDebug("Received empty or invalid warranty response code: " +
                            commandResponse.WarrantyCommandResponseCode.ToString() + ".", nameof(ProcessWarrantyChecker));
      
                        // The helper gets the response's date string and -1095 as its fallback
                        // argument. Its result is stored like a real expiry together with the
                        // last-check date, so later runs treat the device as checked.
                        DateTime warrantyExpireDate = Helpers.PluginDateTimeUtility.ParseDateOrFallbackToDefault(commandResponse.ExpirationDate, -1095);
                        messageRegistry.SetWarrantyExpiryDate(warrantyExpireDate);
                        messageRegistry.SetWarrantyLastCheckDate(currentDateTime);
                        PluginHostSingleton.LogDebug($"Setting warranty expired with default value: {warrantyExpireDate}", 
                            nameof(ProcessWarrantyChecker));
                    }
                    // Some other error, log it and stop
                    else
                    {
                        PluginHostSingleton.LogError("Warranty checker received error response from command handler. " +
                            commandResponse.WarrantyCommandResponseCode.ToString() + ".", nameof(ProcessWarrantyChecker));
                        // Setting this flag skips the smart-tag update below, so an error response
                        // changes no registry value.
                        wroteToRegistrySuccessfully = true;
                    }

                    // Update the SmartTag expirations if there was no error
                    if (!wroteToRegistrySuccessfully)
                    {
                        // Both smart-tag dates go through the same helper with -1095. They are
                        // saved under the same keys that the eligibility checks above read.
                        DateTime smartPerformanceExpireDate = Helpers.PluginDateTimeUtility.ParseDateOrFallbackToDefault(commandResponse.SmartPerformanceExpirationDate, -1095);
                        DateTime smartLockExpireDate = Helpers.PluginDateTimeUtility.ParseDateOrFallbackToDefault(commandResponse.SmartLockExpirationDate, -1095);

                        // Give it the dates we parsed. Either way, fallback, it'll be fine!
                        messageRegistry.SetSmartTagExpiryDate(smartPerformanceExpireDate, "smartPerformance_expiry_date");
                        messageRegistry.SetSmartTagExpiryDate(smartLockExpireDate, "smartLock_expiry_date");

                        PluginHostSingleton.LogDebug($"Smart tags expiry updated in registry", nameof(ProcessWarrantyChecker));
                    }                   
                }
            }
            catch (Exception ex)
            {
                // Logs and swallows every exception, so a failure never reaches the caller.
                PluginHostSingleton.LogError($"Error in processing warranty checker {ex}", nameof(ProcessWarrantyChecker));
            }
        }
    }
}
