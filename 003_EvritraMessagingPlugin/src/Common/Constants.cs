/*
 * Holds shared settings for the messaging plugin: the processing interval, Windows notification
 * registry paths, category and action strings, tracking and protocol values, default day offsets
 * and the registry value names read for expiry dates.
 */
using System;
using System.Xml;

namespace Evritra.MessagingPlugin.Common
{
    public class Constants
    {
        /// <summary>
        /// XmlConvert reads the ISO 8601 duration, so this is six hours; it is a static field, not
        /// a constant, so code can reassign it at run time.
        /// </summary>
        internal static TimeSpan MessageProcessingInterval = XmlConvert.ToTimeSpan("PT6H");

        internal const string ToastAppSettingsPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Notifications\Settings";
        internal const string ToastGlobalSettingsPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\PushNotifications";

        internal const string DisplayInformationalCategory = "informational";
        internal const string DisplayPromotionalCategory = "promotional";
        internal const string DisplayFunctionalCategory = "functional";
        internal const string ActionTypeNone = "none";
        internal const string ActionTypeProtocol = "protocol";
        internal const string ActionIntentEngaged = "engaged";
        internal const string ActionIntentDecline = "decline";
        /// <summary>
        /// The tracking parameter embeds the same identifier as DefaultUdcIdForTargetId.
        /// </summary>
        internal const string ChannelIdTrackingParam = "$channelId=0F9C839C-B366-47FC-9251-97B675DC39BB";

        internal const string VantageProtocol = "evritra-vantage3";
        internal const int DefaultYearsAfterWarrantyExpiry = 3;
        internal const int DefaultDaysForWarrantyExpiry = -1095;

        internal const int DefaultDaysForSmartPerformance = -1095;
        internal const int DefaultDaysForSmartLock = -1095;

        internal const string DefaultUdcIdForTargetId = "0F9C839C-B366-47FC-9251-97B675DC39BB";
        internal const string DefaultUdcNameForTargetName = "UDC";

        /// <summary>
        /// Kept as ISO 8601 duration strings (one minute and one hour) rather than TimeSpan values,
        /// so they must be parsed before use.
        /// </summary>
        internal const string DefaultMinGlobalSpacing = "PT1M";
        internal const string DefaultMaxGlobalSpacing = "PT1H";

        // The expiry date K-V for smartperformance
        internal const string RegKeySmartPerformance = "smartPerformance_expiry_date";
        // The reg K-V for smartlock
        internal const string RegKeySmartLock = "smartLock_expiry_date";
        //The McAfee OEM app id
        internal const string McafeeOemApplicationId = "E046963F.EvritraCompanion_k1h2ywk1493x8";
    }
}
