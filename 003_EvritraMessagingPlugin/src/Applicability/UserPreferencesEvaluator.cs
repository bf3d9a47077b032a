/*
 * Rejects messages the user has blocked or that have nothing to show. For toast messages, the
 * global notification setting is checked first and the app's notification setting second; each
 * blocked case returns BlockedByUser with its own failure reason and IsOneTimeRecord true. Silent
 * messages and messages whose dialog type is Unknown are then rejected as NoVisual. A null message
 * or an exception gives an ineligible result with every reason and status set to None.
 */
using Evritra.MessagingPlugin.Common;
using Evritra.MessagingPlugin.DigestHandler;
using Evritra.MessagingPlugin.Providers;
using Evritra.MessagingPlugin.Telemetry;
using PluginUtilities;
using System;
using NotDisplayReason = Evritra.MessagingPlugin.Telemetry.TelemetryUtils.NotDisplayReason;

namespace Evritra.MessagingPlugin.Applicability
{
    public class UserPreferencesEvaluator : IMessageEvaluator
    {
        /// <summary>
        /// Returns true when either setting is anything other than "enabled", compared
        /// case-insensitively, and writes which one to reason. The app setting is read only once
        /// the global one is enabled, so a disabled global setting takes precedence. On any
        /// exception, including a null setting string, it returns false and leaves reason
        /// unchanged, so a failure to read settings lets the toast through.
        /// </summary>
        protected bool IsNotificationsDisabled(ref string reason)
        {
            try
            {
                bool toastEnabled = true;
                bool globalEnabled = true;
                var settingsProvider = UtilityProvider.Instance.Get<SettingsProvider>();
                string globalSettings = settingsProvider.GetGlobalNotificationSettings();

                if (!globalSettings.Equals("enabled", StringComparison.OrdinalIgnoreCase))
                {
                    globalEnabled = false;
                    reason = "globalSettingDisabled";
                }
                else
                {
                    string appNotificationSettings = settingsProvider.GetAppNotificationSettings();

                    if (!appNotificationSettings.Equals("enabled", StringComparison.OrdinalIgnoreCase))
                    {
                        toastEnabled = false;
                        reason = "appSettingDisabled";
                    }
                }

                return !toastEnabled || !globalEnabled;
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogDebug("Exception occured in IsNotificationsDisabled " + ex.Message, nameof(IsNotificationsDisabled));
                return false;
            }
        }

        /// <summary>
        /// Only toast messages are checked; popups pass whatever the notification settings say.
        /// </summary>
        private MessageEvaluationResult IsMessageEnabledByUser(Message message)
        {
            bool msgIsTypeOfToast = message.IsToastMessage();
            // This starting value is never reported, because reason is read only after a setting
            // was found disabled and overwrote it.
            string reason = "settingNotDisabled";
            if (msgIsTypeOfToast && IsNotificationsDisabled(ref reason))
            {
                PluginHostSingleton.LogDebug($"Notification settings doesn't allow toast msg to display for : {message.Id}, reason :{reason}", nameof(IsMessageEnabledByUser));
                // Any reason other than appSettingDisabled is reported as a global-setting
                // failure.
                if (reason == "appSettingDisabled")
                {
                    return new MessageEvaluationResult(false)
                    {
                        FailureReason = FailureReason.appNotificationFailure,
                        NotDisplayReason = "appSettingDisabled",
                        StatusType = TelemetryUtils.MessageStatusType.BlockedByUser,
                        IsOneTimeRecord = true
                    };
                }
                return new MessageEvaluationResult(false)
                {
                    FailureReason = FailureReason.globalNotificationFailure,
                    NotDisplayReason = "globalSettingDisabled",
                    StatusType = TelemetryUtils.MessageStatusType.BlockedByUser,
                    IsOneTimeRecord = true
                };
            }
            return new MessageEvaluationResult(true);
        }

        public MessageEvaluationResult EvaluateMessage(Message message, EvaluateParams evaluateParams)
        {
            try
            {
                if (message == null)
                {
                    PluginHostSingleton.LogDebug("Message digest is null.", nameof(EvaluateMessage));
                    return new MessageEvaluationResult(false)
                    {
                        FailureReason = FailureReason.None,
                        NotDisplayReason = NotDisplayReason.None,
                        StatusType = TelemetryUtils.MessageStatusType.None
                    };
                }

                MessageEvaluationResult isEligible = IsMessageEnabledByUser(message);
                if (!isEligible.IsEligible)
                {
                    return isEligible;
                }

                // Unknown is the MessageType value for neither popup nor toast, so such a message
                // has no visual to display.
                if (message.IsSilentMessage() || message.GetDialogType() == MessageType.Unknown)
                {
                    PluginHostSingleton.LogDebug("Message is set to silent or No valid visualVariant found hence message cannot be displayed.", nameof(EvaluateMessage));
                    PluginHostSingleton.LogDebug("Message status : " + TelemetryUtils.MessageStatusType.NoVisual, nameof(EvaluateMessage));
                    return new MessageEvaluationResult(false)
                    {
                        FailureReason = FailureReason.None,
                        NotDisplayReason = NotDisplayReason.None,
                        StatusType = TelemetryUtils.MessageStatusType.NoVisual,
                        IsOneTimeRecord = true
                    };
                }
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogDebug("Exception occured when evaluating UserPreferencesAndVisual" + ex.Message, nameof(EvaluateMessage));
                return new MessageEvaluationResult(false)
                {
                    FailureReason = FailureReason.None,
                    NotDisplayReason = NotDisplayReason.None,
                    StatusType = TelemetryUtils.MessageStatusType.None
                };
            }
            // Success carries explicit None reasons and status, matching the shape of the failure
            // results.
            return new MessageEvaluationResult(true) { FailureReason = FailureReason.None, NotDisplayReason = NotDisplayReason.None, StatusType = TelemetryUtils.MessageStatusType.None };
        }

        /// <summary>
        /// Implemented explicitly so that the class's own GetType still returns the runtime Type.
        /// </summary>
        EvaluatorType IMessageEvaluator.GetType()
        {
            return EvaluatorType.UserPreferences;
        }
    }
}
