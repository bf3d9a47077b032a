/*
 * Runs a batch of messages through two display phases, spaced by a global toast-spacing policy.
 * ProcessMessages works out how long to wait, from the configured spacing and the time since the
 * last toast. It hands the batch and that delay to phase 1, then restarts phase 2 with the delay
 * and the spacing. Suppressed notifications stored in the registry are looked up in the digest and
 * replayed through the same path. The nested Builder fills in the shared dependencies, creates
 * both phases from them and checks that every one is set before handing out the orchestrator.
 */
using PluginUtilities;
using System.Collections.Generic;
using System;
using Evritra.MessagingPlugin.Telemetry;
using Evritra.MessagingPlugin.Providers;
using Evritra.MessagingPlugin.DigestHandler;
using Evritra.MessagingPlugin.Utils;
using Evritra.MessagingPlugin.Phases;
using Evritra.MessagingPlugin.ResponseManagers;
using Evritra.MessagingPlugin.Notification;
using Evritra.MessagingPlugin.Applicability;
using Evritra.MessagingPlugin.Common;
using System.Xml;

namespace Evritra.MessagingPlugin
{
    /// <summary>
    /// Core orchestrator for message processing through Phase 1, 2
    /// </summary>
    public class MessageProcessingOrchestrator
    {        
        /// <summary>
        /// Created by the Builder constructor and handed to both phases, so evaluators added
        /// through the Builder feed the eligibility checks of phase 1 and phase 2.
        /// </summary>
        private MessageAggregateEvaluator _eligibilityEvaluators;
        private MessageScorer _messageScorer;                
        private MessageDataProvider _dataProvider;        
        private TelemetryUtils _telemetryUtils;
        /// <summary>
        /// Shared with both phases; Stop overwrites all of its values with a generic "no button"
        /// action.
        /// </summary>
        private LcpResponse _lcpResponse;

        // Phases of messaging
        private IMessagingPhase _phase1;
        /// <summary>
        /// Unlike phase 1, phase 2 is given only the delay and the spacing, not the message list.
        /// </summary>
        private IMessagingPhase _phase2;
        
        //Notification
        private INotification _popupNotification;
        private INotification _toastNotification;

        /// <summary>
        /// Processes batch of messages through the complete workflow with optional data sync
        /// </summary>
        /// <param name="messages">List of messages to process</param>
        /// <param name="shouldClearQueue">It is true when process of messages not through queue processor</param>
        public void ProcessMessages(List<Message> messages, bool shouldClearQueue = true)
        {
            try
            {
                // Process messages
                PluginHostSingleton.LogDebug("=== MESSAGE PROCESSING ORCHESTRATOR START ===", "ProcessMessages");
                PluginHostSingleton.LogDebug($"Processing {messages?.Count ?? 0} messages, OnDemand: {false}, shouldClearQueue:{shouldClearQueue}", "ProcessMessages");
                
                // Returning here skips both phases, so a phase 2 that is already running is
                // neither stopped nor restarted.
                if (messages == null || messages.Count == 0)
                {
                    PluginHostSingleton.LogDebug("No messages to process", "ProcessMessages");
                    return;
                }

                int globalSpacingInMilliseconds = GetGlobalSpacingInMilliseconds();
                
                // Time telapsed after last displayed Toast
                DateTime lastShownToastTime = UtilityProvider.Instance
                    .Get<IMessageHistoryProvider>()
                    .GetLastShownToastTime();
                
                // Example: spacing 60000 ms and the last toast 20 seconds ago gives 20000 ms
                // elapsed, which is under the spacing, so delayTime becomes 40000. Once 60000 ms
                // or more have passed, delayTime stays 0.
                TimeSpan toastElapsedTime = DateTime.Now - lastShownToastTime;
                int delayTime = 0;

                if (toastElapsedTime.TotalMilliseconds < globalSpacingInMilliseconds)
                {
                    // The cast to int drops the fractional milliseconds of the elapsed time.
                    delayTime = globalSpacingInMilliseconds - (int)toastElapsedTime.TotalMilliseconds;    
                }

                // Phase 1 gets the new batch before phase 2 is stopped, so phase 1 starts while an
                // older phase 2 may still be active.
                _phase1.Execute(new MessagePhaseInfo(delayTime, messages, shouldClearQueue));

                // Check if Phase2 is running then its thread needs to be terminated
                if (_phase2.IsRunning())
                {
                    // Stopping first leaves only one phase 2 run, and it uses the delay just
                    // computed.
                    _phase2.Stop();
                }

                _phase2.Execute(new MessagePhaseInfo(delayTime, globalSpacingInMilliseconds));

                PluginHostSingleton.LogDebug("=== MESSAGE PROCESSING ORCHESTRATOR END ===", "ProcessMessages");
            }
            catch (Exception ex)
            {
                // Failures are only logged, so the caller gets no sign that the batch was not
                // processed.
                PluginHostSingleton.LogError("Error in MessageProcessingOrchestrator: " + ex.Message, "ProcessMessages");
            }   
        }

        private void ShowSuppressedToasts(List<Message> messages)
        {
            PluginHostSingleton.LogDebug($"Processing suppressed notifications", "ShowSuppressedToasts");
            // Replayed notifications pass false, unlike the default of true used by direct
            // callers.
            ProcessMessages(messages, shouldClearQueue: false);
        }

        /// <summary>
        /// Invoked when popup or toast is showing and ecently recieved other message with higher priority
        /// </summary>
        public void Interrupt()
        {
            // Both phases are stopped, with no change to the LCP response; Stop adds that step on
            // top of this.
            _phase1.Stop();
            _phase2.Stop();
        }

        public void Stop()
        {
            PluginHostSingleton.LogDebug("Stopping the plugin", "Stop");
            PluginHostSingleton.LogDebug("Setting generic user action: buttonIdNone", "Stop");
            // The generic action is written before the phases are stopped.
            _lcpResponse.SetAllValue("buttonIdNone");
            Interrupt();
        }

        public void ShowSuppressedToastDueToDeviceOffline()
        {
            try
            {
                MessagingRegistryManager messagingRegistryManager = UtilityProvider.Instance.Get<MessagingRegistryManager>();
                string[] suppressedNotifications = messagingRegistryManager.GetSuppressedNotifications();
                
                List<Message> messages = new List<Message>();
                foreach (string suppressedNotification in suppressedNotifications)
                {
                    // An id no digest holds (FindMessage yields null) is dropped, not replayed.
                    Message message = UtilityProvider.Instance.Get<DigestManager>()?.FindMessage(suppressedNotification, null);
                    if (message != null) messages.Add(message);
                    // The registry entry is removed whether or not a message was found, so each
                    // suppressed id is read only once.
                    messagingRegistryManager.RemoveSuppressedToastFromRegistry(suppressedNotification);
                }

                // Orders the replay by the default comparison that Message defines.
                messages.Sort();
                // If no ids resolved to messages, the empty list reaches ProcessMessages, which
                // logs and returns.
                ShowSuppressedToasts(messages);
            }
            catch (Exception ex)
            {
                // If an exception is thrown partway through the loop, ids removed before it stay
                // removed and nothing is replayed.
                PluginHostSingleton.LogError("Exception while accessing suppressed notifications registry: " + ex.Message, "ShowSuppressedToastDueToDeviceOffline");
            }

        }

        /// <summary>
        /// Gets the global spacing in milliseconds
        /// Defaults to 1 minute (PT1M) if not properly configured
        /// </summary>
        /// <returns>Global spacing converted to milliseconds as integer</returns>
        private int GetGlobalSpacingInMilliseconds()
        {
            var globalDisplayPolicy = UtilityProvider.Instance
                .Get<AppSetting>()
                ?.Settings?.General?.DisplayPolicy?.Global;
            
            // This only logs; the fallback value is chosen on the next line.
            if (globalDisplayPolicy == null || string.IsNullOrEmpty(globalDisplayPolicy.spacing))
            {
                PluginHostSingleton.LogDebug($"Global spacing period not configured, using default global policy", "GetGlobalSpacingInMilliseconds");
            }
             
            // The ?? replaces only null, so an empty spacing string is passed on as it is, and
            // TryConvertToTimeSpanWithBounds decides what it becomes.
            string globalSpacing = globalDisplayPolicy?.spacing ?? "PT1M";

            // XmlConvert.ToTimeSpan reads ISO 8601 durations such as "PT1M".
            TimeSpan minimum = XmlConvert.ToTimeSpan(Constants.DefaultMinGlobalSpacing);   // minimum = 1 minute
            TimeSpan maximum = XmlConvert.ToTimeSpan(Constants.DefaultMaxGlobalSpacing);   // maximum = 60 minutes (1 hour)

            TimeSpan spacingTimeSpan = Utils.Utils.TryConvertToTimeSpanWithBounds(globalSpacing, minimum, minimum, maximum, "spacing");
         
            // Example: "PT5M" gives 300000 ms. The bound of 60 minutes, 3600000 ms, fits easily in
            // an int.
            int durationInMilliseconds = (int)spacingTimeSpan.TotalMilliseconds;
            PluginHostSingleton.LogDebug($"GetGlobalSpacingInMilliseconds returns {durationInMilliseconds}", "GetGlobalSpacingInMilliseconds");
            return durationInMilliseconds;
        }

        /// <summary>
        /// Static factory method to get Builder instance
        /// </summary>
        /// <returns>New Builder instance</returns>
        public static Builder GetBuilder()
        {
            return new Builder();
        }

        /// <summary>
        /// Builder class for MessageProcessingOrchestrator with fluent interface pattern.
        /// This ensures proper dependency injection and object creation.
        /// </summary>
        public class Builder
        {
            /// <summary>
            /// Every Attach and Add call changes this one instance, and BuildOrchestratorObject
            /// returns that same object.
            /// </summary>
            private MessageProcessingOrchestrator _orchestrator;

            public Builder()
            {
                _orchestrator = new MessageProcessingOrchestrator();
                // The aggregate exists from construction, so AddEvaluator can be called in any
                // order relative to the other Builder calls.
                _orchestrator._eligibilityEvaluators = new MessageAggregateEvaluator();
            }

            public Builder AttachMessageScorer(MessageScorer scorer)
            {
                _orchestrator._messageScorer = scorer;
                return this;
            }

            public Builder AttachDataProvider(MessageDataProvider dataProvider)
            {
                _orchestrator._dataProvider = dataProvider;
                return this;
            }
            
            public Builder AddEvaluator(IMessageEvaluator evaluator)
            {
                _orchestrator._eligibilityEvaluators.AddEvaluator(evaluator);                
                return this;    
            }

            public Builder AttachTelemetryUtils(TelemetryUtils telemetryUtils)
            {
                _orchestrator._telemetryUtils = telemetryUtils;
                return this;
            }
            public Builder AttachLcpResponse(LcpResponse lcpResponse)
            {
                _orchestrator._lcpResponse = lcpResponse;
                return this;
            }

            /// <summary>
            /// The toast comes first in the parameter list and the popup second, the reverse of the
            /// field order.
            /// </summary>
            public Builder AttachMessage(INotification toastNotification, INotification popupNotification)
            {
                _orchestrator._popupNotification = popupNotification;
                _orchestrator._toastNotification = toastNotification;
                return this;
            }

            /// <summary>
            /// The phases receive the field values as they are when this runs, so the scorer, data
            /// provider, LCP response and both notifications must be attached first. IsValid checks
            /// the orchestrator's own fields, not the values the phases were given.
            /// </summary>
            public Builder AttachPhases()
            {
                _orchestrator._phase1 = new MessagingPhase1(
                    _orchestrator._dataProvider,
                    _orchestrator._eligibilityEvaluators,
                    _orchestrator._lcpResponse,
                    _orchestrator._messageScorer
                );

                _orchestrator._phase2 = new MessagingPhase2(
                    _orchestrator._dataProvider,
                    _orchestrator._eligibilityEvaluators,
                    _orchestrator._lcpResponse,
                    _orchestrator._popupNotification,
                    _orchestrator._toastNotification
                );

                return this;
            }

            public MessageProcessingOrchestrator BuildOrchestratorObject()
            {
                if (IsValid(_orchestrator))
                {
                    return _orchestrator;
                }
                else
                {
                    // Throws instead of returning a partly built orchestrator; the log line
                    // written by IsValid names the missing dependency.
                    throw new ArgumentException("MessageProcessingOrchestrator is not properly initialized");
                }                
            }            

            /// <summary>
            /// Checks run in a fixed order and stop at the first missing dependency, so only that
            /// one is logged. It also needs at least one evaluator in the aggregate.
            /// </summary>
            private bool IsValid(MessageProcessingOrchestrator orchestrator)
            {              
                if(orchestrator._messageScorer == null)
                {
                    PluginHostSingleton.LogError("MessageScorer is not set in MessageProcessingOrchestrator", "IsValid");
                    return false;
                }
                if(orchestrator._dataProvider == null)
                {
                    PluginHostSingleton.LogError("MessageDataProvider is not set in MessageProcessingOrchestrator", "IsValid");
                    return false;
                }
                if(orchestrator._lcpResponse == null)
                {
                    PluginHostSingleton.LogError("LCP Response is not set in MessageProcessingOrchestrator", "IsValid");
                    return false;
                }
                if(orchestrator._phase1 == null)
                {
                    PluginHostSingleton.LogError("Phase 1 is not set in MessageProcessingOrchestrator", "IsValid");
                    return false;
                }
                if(orchestrator._phase2 == null)
                {
                    PluginHostSingleton.LogError("Phase 2 is not set in MessageProcessingOrchestrator", "IsValid");
                    return false;
                }
                if(orchestrator._popupNotification == null)
                {
                    PluginHostSingleton.LogError("Popup notification is not set in MessageProcessingOrchestrator", "IsValid");
                    return false;
                }
                if(orchestrator._toastNotification == null)
                {
                    PluginHostSingleton.LogError("Toast notification is not set in MessageProcessingOrchestrator", "IsValid");
                    return false;
                }
                if(orchestrator._eligibilityEvaluators == null || !orchestrator._eligibilityEvaluators.HasEvaluators())
                {
                    PluginHostSingleton.LogError("No IMessageEvaluator added to MessageAggregateEvaluator in MessageProcessingOrchestrator", "IsValid");
                    return false;
                }
                if(orchestrator._telemetryUtils == null)
                {
                    PluginHostSingleton.LogError("TelemetryUtils is not set in MessageProcessingOrchestrator", "IsValid");
                    return false;
                }
                return true;
            }
        }       
    }
}
