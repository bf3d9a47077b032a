/*
 * Shows queued messages one at a time after an optional start delay. Execute reads the persisted
 * queue once, and ProcessMessage takes each item through a digest lookup, a fresh applicability
 * check and a network check. ShowMessageNotification then picks popup or toast and resolves the
 * display language. Each item that completes is deleted, and LogDelayedByPolicy then flags the
 * items still waiting with a one-time telemetry entry. Stop cancels the token source that each
 * Execute run creates, which ends the start delay and the spacing waits early.
 */
using Evritra.MessagingPlugin.Applicability;
using Evritra.MessagingPlugin.Common;
using Evritra.MessagingPlugin.DigestHandler;
using Evritra.MessagingPlugin.Notification;
using Evritra.MessagingPlugin.Providers;
using Evritra.MessagingPlugin.ResponseManagers;
using Evritra.MessagingPlugin.Telemetry;
using Evritra.MessagingPlugin.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;


namespace Evritra.MessagingPlugin.Phases
{
    using PluginUtilities = global::PluginUtilities;

    /// <summary>
    /// Represents the second phase of the messaging process, responsible for showing 
    /// the top-priority message in the queue that was created by the MessageProcessingOrchestrator.
    /// </summary>
    public class MessagingPhase2 : IMessagingPhase
    {
        private readonly IDataProvider<DisplayQueueItem> _dataProvider;
        private readonly IMessageEvaluator _evaluator;
        /// <summary>
        /// Created by each Execute run that finds a non-empty queue, and disposed and set to null
        /// in that run's finally. Stop and IsRunning read it, possibly from other threads.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        private readonly LcpResponse _lcpResponse;
        /// <summary>
        /// The popup and toast notifiers each report their own busy state, and
        /// ShowMessageNotification checks both before it shows anything.
        /// </summary>
        private readonly INotification _popupNotification;
        private readonly INotification _toastNotification;

        public MessagingPhase2(
            IDataProvider<DisplayQueueItem> dataProvider,
            IMessageEvaluator evaluator,
            LcpResponse lcpResponse,
            INotification popupNotification,
            INotification toastNotification)
        {
            _dataProvider = dataProvider;
            _evaluator = evaluator;
            _lcpResponse = lcpResponse;
            _popupNotification = popupNotification;
            _toastNotification = toastNotification;
        }

        /// <summary>
        /// Never throws; a null provider, a read failure or a null read yields an empty sequence.
        /// </summary>
        private IEnumerable<DisplayQueueItem> GetItemsInQueue()
        {
            if (_dataProvider == null)
            {
                PluginUtilities.PluginHostSingleton.LogError("DataProvider is null in GetItemsInQueue.");
                return Enumerable.Empty<DisplayQueueItem>();
            }
            try
            {
                // The count is taken only for the log line.
                var items = _dataProvider.ReadAllItems();
                PluginUtilities.PluginHostSingleton.LogDebug($"GetItemsInQueue returned { (items != null ? items.Count() : 0)} items.");
                return items ?? Enumerable.Empty<DisplayQueueItem>();
            }
            catch (Exception ex)
            {
                PluginUtilities.PluginHostSingleton.LogError("Exception in GetItemsInQueue: " + ex.Message);
                return Enumerable.Empty<DisplayQueueItem>();
            }
        }

        /// <summary>
        /// Returns true when the message can be shown in the current language. If neither the Title
        /// nor the toast XML contains a "${" placeholder, no lookup is done. Otherwise
        /// GetUserLanguageToast decides, and through the ref it may replace the caller's message.
        /// An exception in that lookup counts as not found.
        /// </summary>
        private bool SetDisplayLanguageForToast(ref Message messageDigest, VisualVariant visualVariant)
        {
            if (visualVariant == null)
            {
                PluginUtilities.PluginHostSingleton.LogError("SetDisplayLanguageForToast called with null visualVariant.");
                return false;
            }

            // Check if there's anything to substitute in either Title or WindowsToastXml
            if (visualVariant.Title.Contains("${") || visualVariant.WindowsToastXml.Contains("${"))
            {
                // Get user language.
                var currentLanguageCulture = Evritra.MessagingPlugin.Utils.Utils.GetCurrentLanguageCulture();
                PluginUtilities.PluginHostSingleton.LogDebug("CurrentLanguageCulture :" + currentLanguageCulture);

                // Stays false if the lookup throws, though that path returns early anyway.
                bool foundResult = false;
                try
                {
                    // Attempt to retrieve user language content.
                    foundResult = MessageDigestReader.GetUserLanguageToast(currentLanguageCulture, ref messageDigest, visualVariant);
                }
                catch (Exception ex)
                {
                    PluginUtilities.PluginHostSingleton.LogError("Exception in GetUserLanguageToast: " + ex.Message);
                    return false;
                }

                PluginUtilities.PluginHostSingleton.LogDebug($"SetDisplayLanguageForToast result for culture {currentLanguageCulture}: {foundResult}");
                return foundResult;
            }
            else
            {
                // No variable substitution needed, assume ready to show
                PluginUtilities.PluginHostSingleton.LogDebug("SetDisplayLanguageForToast: No variable substitution needed. Returning true.");
                return true;
            }
        }

        /// <summary>
        /// Decides whether and how to show a message that is already applicable. The method returns
        /// nothing, so its outcome shows only in logs, telemetry, LCP calls and the Show call
        /// itself. A null message only logs an error. A missing visual variant logs NoVisual
        /// telemetry and returns.
        /// </summary>
        private void ShowMessageNotification(Message message)
        {
            if (message != null)
            {
                PluginUtilities.PluginHostSingleton.LogDebug($"ShowMessageNotification called for message id: {message.Id}");

                var variant = message.GetVisualVariant();
                if (variant != null)
                {
                    // A message flagged as both is shown as a popup when the popup slot is free,
                    // else as a toast.
                    bool isPopupDialog = message.IsPopupMessage();
                    bool isToastDialog = message.IsToastMessage();

                    PluginUtilities.PluginHostSingleton.LogDebug($"Selected Visual Variant: {variant.Id}");
                    PluginUtilities.PluginHostSingleton.LogDebug($"isPopupDialog: {isPopupDialog}, isToastDialog: {isToastDialog}");

                    // If this variant supports popup or toast logic
                    if (isPopupDialog || isToastDialog)
                    {
                        PluginUtilities.PluginHostSingleton.LogDebug("Received toast for :" + message.Id.ToString());
                        try
                        {
                            // Determine if we can show popup/toast
                            bool canDisplayPopup = isPopupDialog && !_popupNotification.IsShowingMessage();
                            // A kind can be shown only when the message is flagged for it and that
                            // notifier is idle. For example, a message flagged for both, with a
                            // popup showing and no toast showing, gives canDisplayPopup false and
                            // canShowToast true, so a toast is shown.
                            bool canShowToast = isToastDialog && !_toastNotification.IsShowingMessage();

                            PluginUtilities.PluginHostSingleton.LogDebug($"canDisplayPopup: {canDisplayPopup}, canShowToast: {canShowToast}");

                            // The language lookup and its failure reporting run only when at least
                            // one kind can be shown.
                            if (canDisplayPopup || canShowToast)
                            {
                                // Attempt to set display language if available. We perform a
                                // variable substitution on the toast XP and Title to determine
                                // if the currently set language is available. If it is not,
                                // we will exit this function.
                                if (!SetDisplayLanguageForToast(ref message, variant))
                                {
                                    PluginUtilities.PluginHostSingleton.LogDebug("Not showing toast as current language not found");

                                    // In this case, the message was properly evaluated as applicable,
                                    // but we were unable to display the notification because the
                                    // current language is not available.
                                    // As a result, we should report to LCP the failure reason
                                    // "conditions not met" to account for this message.

                                    var telemetryUtils = UtilityProvider.Instance.Get<TelemetryUtils>();
                                    // A missing TelemetryUtils only skips the telemetry, and the
                                    // LCP is still told below.
                                    if (telemetryUtils == null)
                                    {
                                        PluginUtilities.PluginHostSingleton.LogError("TelemetryUtils instance is null in ShowMessageNotification.");
                                    }
                                    else
                                    {
                                        // Records an Error display result under Queued status. The
                                        // LCP then gets "conditions not met" twice: as a failure
                                        // reason stored under the message id, and inside the
                                        // evaluation result passed to
                                        // NotifyLcpOnMessageInapplicability.
                                        telemetryUtils.SetDisplayResult(TelemetryUtils.DisplayResultType.Error);
                                        telemetryUtils.CheckAndLogTelemetry(TelemetryUtils.MessageStatusType.Queued, message, false, true);
                                    }

                                    _lcpResponse.SetFailureReason(message.Id.ToString(), "conditions not met");
                                    _lcpResponse.NotifyLcpOnMessageInapplicability(message, new MessageEvaluationResult(false) { FailureReason = "conditions not met" });
                                    return;
                                }

                                // Actually show popup or toast
                                if (canDisplayPopup)
                                {
                                    PluginUtilities.PluginHostSingleton.LogDebug($"Showing popup notification for message {message.Id}");
                                    _popupNotification.Show(message, "", "", false);
                                }
                                else // toast
                                {
                                    PluginUtilities.PluginHostSingleton.LogDebug($"Showing toast notification for message {message.Id}");
                                    _toastNotification.Show(message, "", "", false);
                                }

                            }
                            else
                            {
                                // Reached when every kind the message is flagged for is busy. The
                                // message is not retried here, and because ProcessMessage still
                                // returns true, Execute deletes it from the queue. A message
                                // flagged for popup logs the popup line even if it is also flagged
                                // for toast.
                                if (isPopupDialog)
                                {
                                    PluginUtilities.PluginHostSingleton.LogDebug("Not showing toast as popup is already being displayed.");
                                }
                                else
                                {
                                    PluginUtilities.PluginHostSingleton.LogDebug("Not showing toast as it was shown just now for " + message.Id.ToString());
                                }
                                PluginUtilities.PluginHostSingleton.LogDebug("removing request id " + message.Id.ToString());
                                //We should not call NotifyLcpOnMessageInapplicability because this is part of queuing or timing control and applicability is not a factor or problem
                            }
                        }
                        catch (Exception ex)
                        {
                            // Covers exceptions from the notifier checks, Show, telemetry and LCP
                            // calls. ProcessMessage still returns true after one, so the item is
                            // deleted.
                            PluginUtilities.PluginHostSingleton.LogError("Exception occured while Showing toast: " + ex.Message);
                        }
                    }
                    else
                    {
                        PluginUtilities.PluginHostSingleton.LogDebug($"Message {message.Id} is not popup or toast.");
                        return;
                    }
                }
                else
                {
                    PluginUtilities.PluginHostSingleton.LogError($"No applicable visual variant found for message {message.Id}.");

                    // When no applicable VV for the OS version, log telemetry.
                    var telemetryUtils = UtilityProvider.Instance.Get<TelemetryUtils>();
                    // With no TelemetryUtils available, the NoVisual entry is skipped without
                    // error.
                    telemetryUtils?.CheckAndLogTelemetry(TelemetryUtils.MessageStatusType.NoVisual, message, true, true);
                    return;
                }
            }
            else
            {
                PluginUtilities.PluginHostSingleton.LogError("Received null messageDigest");
            }
        }

        /// <summary>
        /// Returns whether the item is finished and may be deleted from the queue. It returns true
        /// for an ineligible message, a message suppressed while offline, and a message handed to
        /// ShowMessageNotification. It returns false for a null item, a message missing from the
        /// digest, or a missing network provider, and those items stay queued.
        /// </summary>
        private bool ProcessMessage(DisplayQueueItem item)
        {
            if (item == null)
            {
                PluginUtilities.PluginHostSingleton.LogError("ProcessMessage called with null item.");
                return false;
            }
           
            //find message content by Message ID from digest received from DUA
            var digestManager = UtilityProvider.Instance.Get<DigestManager>();
            Message message = digestManager.FindMessage(item.MessageId);
            if (message == null)
            {
                PluginUtilities.PluginHostSingleton.LogDebug("Message " + item.MessageId + " not found in digest");
                return false; // Message not found, do not proceed
            }

            PluginUtilities.PluginHostSingleton.LogDebug(string.Format("Processing message: {0} (ID: {1})", message.Id, item.MessageId));

            // Validate criteria within condition of the message
            MessageEvaluationResult evaluationResult = _evaluator.EvaluateMessage(message, new EvaluateParams(false));

            // Nothing is added to ExcludeEvaluators here, while phase 1 excludes MessageHistory.
            // The message is therefore evaluated again at show time.
            var telemetryUtils = UtilityProvider.Instance.Get<TelemetryUtils>();
            // Only ineligible results are logged here; eligible messages get telemetry later, on
            // the display paths.
            if (telemetryUtils != null && !evaluationResult.IsEligible) 
            { 
                telemetryUtils.LogTelemetryForMessage(message, evaluationResult); 
            }

            if (!evaluationResult.IsEligible)
            {
                PluginUtilities.PluginHostSingleton.LogDebug("Message " + item.MessageId + " is not applicable");
                //we need to notify LCP so that it can move to the next applicable message, if any
                _lcpResponse.NotifyLcpOnMessageInapplicability(message, evaluationResult);

                return true; // Message is not applicable, but the processing is done
            }

            // Message is applicable
            PluginUtilities.PluginHostSingleton.LogDebug("Message " + item.MessageId + " is applicable");

            var networkProvider = UtilityProvider.Instance.Get<INetworkProvider>();
            if (networkProvider == null)
            {
                PluginUtilities.PluginHostSingleton.LogError("INetworkProvider is null in ProcessMessage");
                return false;
            }

            // When offline, the message is added to the registry's suppressed notifications
            // instead of being shown, and true still lets Execute delete the item.
            if (!networkProvider.IsConnectedToNetwork())
            {
                PluginUtilities.PluginHostSingleton.LogDebug("Not connected to network, supressing message " + item.MessageId);
                var messagingRegistryManager = UtilityProvider.Instance.Get<MessagingRegistryManager>();
                if (messagingRegistryManager == null)
                {
                    PluginUtilities.PluginHostSingleton.LogError("MessagingRegistryManager is null, could not suppress message " + item.MessageId + ".");
                }
                else
                {
                    messagingRegistryManager.AddToSuppressedNotifications(message.Id.ToString());
                    PluginUtilities.PluginHostSingleton.LogDebug("Suppressed notification for message " + item.MessageId);
                }
                //Do not notify LCP here since this is about connectivity right now, not applicability
                return true; // Message is suppressed, but the processing is done
            }
            ShowMessageNotification(message);
            return true;
        }

        /// <summary>
        /// Re-reads the queue and logs DelayedByPolicy once for each remaining item, then stores
        /// DelayedByPolicyLogged = 1 so later calls skip that item. An item whose message is
        /// missing from the digest stays unflagged and is tried again on the next call. For
        /// example, with A, B and C queued: once A is shown and deleted, B and C are logged; once B
        /// is done, C is already flagged and is skipped.
        /// </summary>
        private void LogDelayedByPolicy()
        {
            var telemetryUtils = UtilityProvider.Instance.Get<TelemetryUtils>();
            var digestManager = UtilityProvider.Instance.Get<DigestManager>();

            var queueItems = GetItemsInQueue().ToList();
            PluginUtilities.PluginHostSingleton.LogDebug($"Number of messages in queue: {queueItems.Count}");

            if (!queueItems.Any())
            {
                PluginUtilities.PluginHostSingleton.LogDebug("Message queue is empty, stopping the phase 2");
                return;
            }

            // Now log DelayedByPolicy for all the correct messages
            foreach (var queueItem in queueItems)
            {
                if (queueItem.DelayedByPolicyLogged != 1)   // Check if DelayedByPolicy has already been logged
                {
                    PluginUtilities.PluginHostSingleton.LogDebug("Logging DelayedByPolicy for message " + queueItem.MessageId + ".");
                    var message = digestManager.FindMessage(queueItem.MessageId);
                    if (message != null)
                    {
                        telemetryUtils.CheckAndLogTelemetry(TelemetryUtils.MessageStatusType.DelayedByPolicy, message, false, true);
                        queueItem.DelayedByPolicyLogged = 1;
                        _dataProvider.UpdateItem(queueItem);   //Update item with DelayedByPolicyLogged as True
                    }
                }
            }
        }

        /// <summary>
        /// Works from the snapshot read at the start, so items written to the store during the run
        /// are not seen. Items are handled in the stored order.
        /// </summary>
        public void Execute(MessagePhaseInfo phaseInfo)
        {
            PluginUtilities.PluginHostSingleton.LogDebug("Phase 2 Execute started.");

            // Read items from the queue first
            var queueItems = GetItemsInQueue().ToList();
            PluginUtilities.PluginHostSingleton.LogDebug($"Number of messages in queue: {queueItems.Count}");

            // An empty queue returns before a token source exists, so IsRunning stays false and
            // Stop has nothing to cancel.
            if (!queueItems.Any())
            {
                PluginUtilities.PluginHostSingleton.LogDebug("Message queue is empty, stopping the phase 2");
                return;
            }            

            _cancellationTokenSource = new CancellationTokenSource();
            var token = _cancellationTokenSource.Token;

            try
            {
                // Initial delay
                if (phaseInfo.StartDelayInMilliseconds > 0)
                {
                    PluginUtilities.PluginHostSingleton.LogDebug($"Phase 2 starting after delay of {phaseInfo.StartDelayInMilliseconds} milliseconds.");
                    // The token goes to both the delay and the Wait, so a Stop during the start
                    // delay ends the wait at once. The cancellation surfaces as the
                    // OperationCanceledException caught below.
                    Task.Delay(phaseInfo.StartDelayInMilliseconds, token).Wait(token);
                }
                else
                {
                    PluginUtilities.PluginHostSingleton.LogDebug("Phase 2 starting with NO initial delay.");
                }

                // Checking here means a Stop that arrives before the first item skips every item.
                token.ThrowIfCancellationRequested();

                // Process each message with global spacing delay between messages
                foreach (var queueItem in queueItems)
                {
                    token.ThrowIfCancellationRequested();

                    PluginUtilities.PluginHostSingleton.LogDebug("Processing message: " + queueItem.MessageId);

                    // Process the message
                    try
                    {
                        // On false the item stays in the queue, and continue also skips the
                        // delete, the DelayedByPolicy logging and the spacing wait for this item.
                        if (!ProcessMessage(queueItem))
                        {
                            PluginUtilities.PluginHostSingleton.LogDebug("Message " + queueItem.MessageId + " not processed (skipped or failed).");
                            // Still continue to next message rather than stopping
                            continue;
                        }
                        try
                        {
                            // If the delete fails, it is only logged, and the item remains stored
                            // for a later run.
                            _dataProvider.DeleteItem(queueItem.MessageId);
                            PluginUtilities.PluginHostSingleton.LogDebug("Deleted item " + queueItem.MessageId + " from queue after processing.");
                        }
                        catch (Exception ex)
                        {
                            PluginUtilities.PluginHostSingleton.LogError("Error deleting item " + queueItem.MessageId +
                                " from data provider: " + ex.Message);
                        }

                        // Runs after the delete, so the item just handled is no longer in the
                        // queue and is not marked delayed. Because this call is inside the
                        // per-item try, a failure here only ends this item.
                        LogDelayedByPolicy();
                    }
                    catch (Exception ex)
                    {
                        PluginUtilities.PluginHostSingleton.LogError("Error processing message " + queueItem.MessageId + ": " + ex.Message);
                        // Continue to next message instead of failing entire phase
                        continue;
                    }

                    token.ThrowIfCancellationRequested();

                    // Apply global spacing between messages (not after the last one)
                     
                    int globalSpacing = phaseInfo.GlobalSpacingInMilliseconds;
                    // No wait follows the item whose id matches the last item in the snapshot. For
                    // items A, B and C with a spacing of 2000, the run waits 2000 ms after A and
                    // after B, and not after C.
                    if (globalSpacing > 0 && !queueItem.MessageId.Equals(queueItems.Last().MessageId))
                    {
                        PluginUtilities.PluginHostSingleton.LogDebug($"Waiting for global spacing of {globalSpacing} milliseconds before next message.");
                        try
                        {
                            Task.Delay(globalSpacing, token).Wait(token);
                        }
                        catch (OperationCanceledException)
                        {
                            PluginUtilities.PluginHostSingleton.LogDebug("Phase 2 execution cancelled during global spacing wait.");
                            // Break leaves the loop without rethrowing, so the outer cancellation
                            // catch is not reached and the completion log below still runs.
                            break;
                        }
                    }
                }

                PluginUtilities.PluginHostSingleton.LogDebug("Phase 2 Execute completed processing all messages.");
            }
            catch (OperationCanceledException)
            {
                PluginUtilities.PluginHostSingleton.LogDebug("Phase 2 execution was cancelled");
            }
            catch (Exception ex)
            {
                // Catches anything outside the per-item handling, such as a failure in the start
                // delay; it is logged and swallowed.
                PluginUtilities.PluginHostSingleton.LogError("Error in phase 2 execution: " + ex.Message);
            }
            finally
            {
                PluginUtilities.PluginHostSingleton.LogDebug("Phase 2 Execute is cleaning up CancellationTokenSource.");
                // Runs on every path that created a source, so IsRunning reads false once Execute
                // has returned.
                _cancellationTokenSource?.Dispose();
                _cancellationTokenSource = null;
            }
        }

        public void Stop()
        {
            PluginUtilities.PluginHostSingleton.LogDebug("Stop called for MessagingPhase2.");
            // Execute's finally may dispose and null the field on another thread, so it is read
            // once; a source disposed after that belongs to a pass that has already ended.
            var cancellationTokenSource = _cancellationTokenSource;
            if (cancellationTokenSource != null && !cancellationTokenSource.IsCancellationRequested)
            {
                try
                {
                    // Cancel wakes any pending Wait in Execute, which then leaves through its
                    // cancellation handling.
                    cancellationTokenSource.Cancel();
                }
                catch (ObjectDisposedException)
                {
                }
                PluginUtilities.PluginHostSingleton.LogDebug("CancellationTokenSource marked as canceled in Stop.");
            }
            else
            {
                PluginUtilities.PluginHostSingleton.LogDebug("Stop called but cancellation token source was null or already canceled.");
            }
        }

        public bool IsRunning()
        {
            // True only while a run holds a source that has not been cancelled. It is false before
            // the first run, for an empty queue, right after Stop (even before Execute's finally
            // runs), and after Execute returns.
            bool running = _cancellationTokenSource?.IsCancellationRequested == false;
            PluginUtilities.PluginHostSingleton.LogDebug($"IsRunning called, returning {running}.");
            return running;
        }        
    }
}
