/*
 * Builds the persisted display queue for automatic processing. Execute takes a phase's messages
 * and has EvaluateAndScoreMessages filter them through fulfillment, trigger, applicability and
 * repeat checks, then score the survivors. The survivors are sorted with the lowest score first
 * and written to the data provider. Each outcome is reported to telemetry, and ineligible messages
 * are also reported to the LCP response. When the phase asks for it, the stored queue is cleared
 * first, so the pass replaces the queue instead of appending to it.
 */
using Evritra.MessagingPlugin.Applicability;
using Evritra.MessagingPlugin.Common;
using Evritra.MessagingPlugin.DigestHandler;
using Evritra.MessagingPlugin.Providers;
using Evritra.MessagingPlugin.ResponseManagers;
using Evritra.MessagingPlugin.Telemetry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evritra.MessagingPlugin.Phases
{
    using PluginUtilities = global::PluginUtilities;

    public class MessagingPhase1 : IMessagingPhase
    {
        private readonly IDataProvider<DisplayQueueItem> _dataProvider;
        private readonly IMessageEvaluator _evaluator;
        private readonly LcpResponse _lcpResponse;
        private readonly MessageScorer _messageScorer;

        public MessagingPhase1(
            IDataProvider<DisplayQueueItem> dataProvider,
            IMessageEvaluator evaluator,
            LcpResponse lcpResponse,
            MessageScorer messageScorer)
        {
            _dataProvider = dataProvider;
            _evaluator = evaluator;
            _lcpResponse = lcpResponse;
            _messageScorer = messageScorer;
        }

        /// <summary>
        /// Returns one scored queue item for each message that passes every check, in input order;
        /// Execute does the sorting. A message that throws in any check is logged and dropped, and
        /// the loop goes on to the next message. Duplicates are not merged, so a message listed
        /// twice yields two items.
        /// </summary>
        private List<DisplayQueueItem> EvaluateAndScoreMessages(
            List<Message> messages,
            bool onDemand)
        {
            PluginUtilities.PluginHostSingleton.LogDebug($"EvaluateAndScoreMessages: messages count : {messages.Count}");
            var eligibleMessages = new List<DisplayQueueItem>();
            var telemetryUtils = UtilityProvider.Instance.Get<TelemetryUtils>();
            foreach (var message in messages)
            {
                try
                {
                    // Received is logged for every message before any filter runs, so each later
                    // skip or result follows a Received entry.
                    telemetryUtils.CheckAndLogTelemetry(TelemetryUtils.MessageStatusType.Received, message, true, false);

                    // The provider is fetched inside the try, so a failure to get it drops only
                    // the current message.
                    IMessageHistoryProvider messageHistoryProvider = UtilityProvider.Instance.Get<IMessageHistoryProvider>();
                    // Skip if message has already been fulfilled
                    if(messageHistoryProvider.IsMessageFulfilled(message))
                    {
                        PluginUtilities.PluginHostSingleton.LogDebug($"Message {message.Id} already fulfilled, skipping");
                        continue;
                    }

                    // If not onDemand processing, skip messages that are onDemand (automated processing only)
                    if (!onDemand && message.Criteria?.Trigger?.Equals("onDemand", StringComparison.OrdinalIgnoreCase) == true)
                    {
                        // The == true comparison treats a missing Criteria or Trigger as no
                        // trigger, so those messages stay. The match ignores case, so "OnDemand"
                        // and "ONDEMAND" are skipped alike when onDemand is false.
                        PluginUtilities.PluginHostSingleton.LogDebug($"Message {message.Id} is onDemand, skipping in automatic processing");
                        telemetryUtils.SetNotDisplayReason("triggerNotMatched");
                        telemetryUtils.CheckAndLogTelemetry(TelemetryUtils.MessageStatusType.NotApplicable, message, true, true);
                        continue;
                    }

                    EvaluateParams evaluateParams = new EvaluateParams(onDemand);

                    PluginUtilities.PluginHostSingleton.LogDebug($"--- Evaluating Message: {message.Id} ---");
                    // History is left out of this evaluation because it is checked separately
                    // below, through ShouldRepeatTheMessage, and only after the message is
                    // applicable.
                    evaluateParams.ExcludeEvaluators.Add(EvaluatorType.MessageHistory);
                    MessageEvaluationResult result = _evaluator.EvaluateMessage(message, evaluateParams);
                    // Telemetry is logged for every evaluated message, whether eligible or not.
                    telemetryUtils.LogTelemetryForMessage(message, result);

                    // If not applicable
                    if (!result.IsEligible)
                    {
                        PluginUtilities.PluginHostSingleton.LogDebug($"Message {message.Id} is not applicable");

                        // we need to notify LCP so that it can move to the next applicable message, if any
                        _lcpResponse.NotifyLcpOnMessageInapplicability(message, result);
                        //continue loop and evaluate next message
                        continue;
                    }

                    //evaluate history constraints
                    MessageEvaluationResult repeatResult = messageHistoryProvider.ShouldRepeatTheMessage(message, onDemand);
                    // Only a Fulfilled status drops the message, and its not-display reason is set
                    // before the Fulfilled entry is logged. Any other status goes on to scoring.
                    if(repeatResult.StatusType == TelemetryUtils.MessageStatusType.Fulfilled)
                    {
                        telemetryUtils.SetNotDisplayReason(repeatResult.NotDisplayReason);
                        telemetryUtils.CheckAndLogTelemetry(TelemetryUtils.MessageStatusType.Fulfilled, message, true, false);
                        continue;
                    }
                    PluginUtilities.PluginHostSingleton.LogDebug($"Message {message.Id} passed all evaluations - ELIGIBLE");

                    // Score the message
                    DisplayQueueItem queueItem = _messageScorer.CalculateScore(message);

                    // The item is queued with whatever score CalculateScore assigned.
                    eligibleMessages.Add(queueItem);
                    PluginUtilities.PluginHostSingleton.LogDebug($"Message {message.Id} scored and added to queue: Score={queueItem.Score}");
                }
                catch (Exception ex)
                {
                    PluginUtilities.PluginHostSingleton.LogError($"Error evaluating message {message.Id}: {ex.Message}");
                    continue;
                }
            }
            if (eligibleMessages.Count == 0)
            {
                PluginUtilities.PluginHostSingleton.LogDebug($"No eligible messages after evaluation and scoring.");
            }
            return eligibleMessages;
        }

        /// <summary>
        /// Always runs in automatic mode (onDemand false), so messages with an onDemand trigger
        /// never reach the queue from here. Any exception outside the per-message handling is
        /// logged and swallowed, and the caller gets no signal.
        /// </summary>
        public void Execute(MessagePhaseInfo phaseInfo)
        {
            try
            {
                PluginUtilities.PluginHostSingleton.LogDebug("MessagingPhase1 execution started.");

                List<Message> allMessages = phaseInfo.Messages;
                bool shouldClearQueue = phaseInfo.ShouldClearQueue;
                PluginUtilities.PluginHostSingleton.LogDebug($"Processing {allMessages?.Count ?? 0} messages, OnDemand: {false}");

                // Null or empty input returns before the clear step and leaves the stored queue as
                // it is. A non-empty input whose messages all fail still reaches the clear step
                // below.
                if (allMessages == null || allMessages.Count == 0)
                {
                    PluginUtilities.PluginHostSingleton.LogDebug("No messages to process");                    
                    return;
                }

                // Evaluate and score messages
                List<DisplayQueueItem> eligibleMessages = EvaluateAndScoreMessages(
                    allMessages,
                    false);

                // Sort by Score (ascending, lower is higher priority)
                eligibleMessages = eligibleMessages.OrderBy(x => x.Score).ToList();

                // OrderBy is stable, so equal scores keep their input order. Scores 3, 1, 1 come
                // out as the two 1s in their original order, then 3.
                PluginUtilities.PluginHostSingleton.LogDebug($"Eligible messages for queue: {eligibleMessages.Count}");
                // Only the first five items, which have the lowest scores, are logged; all of them
                // are written.
                foreach (var item in eligibleMessages.Take(5))
                {
                    PluginUtilities.PluginHostSingleton.LogDebug($"  Queue Item: MessageId={item.MessageId}, Priority={item.Priority}, Score={item.Score}, Category={item.Category}");
                }

                // Clear existing queue
                if (shouldClearQueue)
                {
                    PluginUtilities.PluginHostSingleton.LogDebug("Clearing existing display queue before writing new items.");
                    // This runs even when nothing was eligible, so with ShouldClearQueue set, a
                    // pass with no eligible messages leaves the queue empty. The MessagePhaseInfo
                    // constructor that takes a spacing value sets ShouldClearQueue to true.
                    _dataProvider.DeleteAllItems();
                }
                else
                {
                    PluginUtilities.PluginHostSingleton.LogDebug("Not clearing existing display queue before writing new items.");
                }


                // Persist updated queue
                if (eligibleMessages.Count > 0)
                {
                    // A false result is only logged; nothing retries or throws.
                    bool success = _dataProvider.WriteItems(eligibleMessages);
                    if (success)
                    {
                        PluginUtilities.PluginHostSingleton.LogDebug($"Successfully persisted {eligibleMessages.Count} items to display queue DB");
                    }
                    else
                    {
                        PluginUtilities.PluginHostSingleton.LogError("Failed to persist queue items to DB");
                    }
                }

                PluginUtilities.PluginHostSingleton.LogDebug("Phase 1 ended successfully");
            }
            catch (Exception ex)
            {
                PluginUtilities.PluginHostSingleton.LogError("Error in MessageProcessingOrchestrator: " + ex.Message);
            }
        }

        public void Stop()
        {
            PluginUtilities.PluginHostSingleton.LogDebug("MessagingPhase1 stopped.");
            // no cancellation token is needed for this phase
        }

        public bool IsRunning()
        {
            // The MessagingPhase1 has no waiting operation, so it is never reported as running.
            return false;
        }
    }
}
