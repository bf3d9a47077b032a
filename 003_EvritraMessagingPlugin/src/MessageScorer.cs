using Evritra.MessagingPlugin.Providers;
using Evritra.MessagingPlugin.DigestHandler;
using PluginUtilities;
using System;

namespace Evritra.MessagingPlugin
{
    /// <summary>
    /// Handles score calculation for messages in the display queue.
    /// Follows Single Responsibility Principle - only handles scoring logic.
    /// </summary>
    public class MessageScorer
    {
        // Constants for score calculation
        private const int PRIORITY_MULTIPLIER = 1000;
        private const int DEFAULT_PRIORITY = 1;

        /// <summary>
        /// Initializes a new instance of MessageScorer
        /// </summary>
        public MessageScorer()
        {
        }

        /// <summary>
        /// Calculates the score for a queue item based on message properties
        /// </summary>
        /// <param name="message">The message to score</param>
        /// <returns>The calculated score</returns>
        public virtual DisplayQueueItem CalculateScore(Message message)
        {
            if (message == null)
            {
                throw new ArgumentNullException(nameof(message));
            }

            // Get priority from message (default to 1 if not set or invalid)
            int priority = GetPriority(message);

            // Get happenings count (count of toast notifications displayed)
            int displayCount = GetToastDisplayCount(message);
         
            // Calculate score
            int score = (PRIORITY_MULTIPLIER * displayCount) + (PRIORITY_MULTIPLIER - priority);

            // Create and return DisplayQueueItem with calculated score
            DisplayQueueItem queueItem = new DisplayQueueItem
            {
                MessageId = message.Id.ToString(),
                Priority = priority,
                Category = message.Category ?? string.Empty,
                Score = score,
                DelayedByPolicyLogged = 0,
                AddedToQueueTime = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture)
            };

            PluginHostSingleton.LogDebug($"Scored message {message.Id}: Priority={priority}, DisplayCount={displayCount}, Score={score}", "CalculateScore");
            return queueItem;
        }

        /// <summary>
        /// Extracts and validates priority from message
        /// </summary>
        /// <param name="message">The message</param>
        /// <returns>Priority value (defaults to 1 if invalid)</returns>
        private int GetPriority(Message message)
        {
            int priority = DEFAULT_PRIORITY;

            try
            {
                // A priority of 0 counts as unset and becomes the default of 1.
                if (message.Criteria.Priority != 0)
                {
                    priority = message.Criteria.Priority;

                    // Priorities of 1000 or more make the priority part zero or negative.
                    if (priority > (PRIORITY_MULTIPLIER - 1))
                    {
                        //NOTE: Should not go into this condition
                        PluginHostSingleton.LogDebug($"Message {message.Id} has priority > {PRIORITY_MULTIPLIER - 1} ({priority}), score component will be negative", "GetPriority");
                    }
                }
                else
                {
                    PluginHostSingleton.LogDebug($"Message {message.Id} has no priority, using default: {DEFAULT_PRIORITY}", "GetPriority");
                }
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogError($"Error getting priority for message {message.Id}: {ex.Message}, using default", "GetPriority");
                priority = DEFAULT_PRIORITY;
            }

            return priority;
        }

        /// <summary>
        /// Gets the display count for this specific message from last shown toast notification information
        /// </summary>
        /// <param name="message">The message</param>
        /// <returns>Display count (0 if not available)</returns>
        private int GetToastDisplayCount(Message message)
        {
            int toastCount = 0;
          
            try
            {
                toastCount = UtilityProvider.Instance.Get<IMessageHistoryProvider>()
                    .GetToastDisplayCount(message.Id.ToString(), message.Category, message.Criteria.Associations.OnlyShowAfterRevokedInVantage);
                
                PluginHostSingleton.LogDebug($"Message {message.Id} has been displayed {toastCount} time(s)", "GetToastDisplayCount");
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogError($"Error getting display count for message {message.Id}: {ex.Message}, using 0", "GetToastDisplayCount");
                toastCount = 0;
            }

            // Use kept only after revoke toast count
            if (toastCount == -1)
            {
                toastCount = 0;
            }

            return toastCount;
        }

        /// <summary>
        /// Recalculates score for an existing queue item
        /// </summary>
        /// <param name="queueItem">The queue item to recalculate</param>
        /// <param name="message">The current message</param>
        /// <returns>Updated queue item with new score</returns>
        public DisplayQueueItem RecalculateScore(DisplayQueueItem queueItem, Message message)
        {
            if (queueItem == null || message == null)
            {
                throw new ArgumentNullException("Cannot recalculate score for null message");
            }

            // The new item is fully recalculated, including the current display count, then the
            // original queue time is restored.
            DisplayQueueItem updatedItem = CalculateScore(message);

            // Preserve original timestamp
            updatedItem.AddedToQueueTime = queueItem.AddedToQueueTime;

            PluginHostSingleton.LogDebug($"Recalculated score for message {message.Id}: Old score={queueItem.Score}, New score={updatedItem.Score}", "RecalculateScore");

            return updatedItem;
        }

        /// <summary>
        /// Explains the score calculation for debugging purposes
        /// </summary>
        /// <param name="queueItem">The queue item to explain</param>
        /// <param name="toastDisplayCount">Toast display count</param>
        /// <returns>Human-readable explanation of score calculation</returns>
        public static string ExplainScore(DisplayQueueItem queueItem, int toastDisplayCount)
        {
            if (queueItem == null)
            {
                return "Invalid queue item";
            }

            // This recomputes the parts from the given display count, so the output is consistent
            // only when that count matches the one used for the stored score.
            int priorityComponent = PRIORITY_MULTIPLIER - queueItem.Priority;
            int displayComponent = PRIORITY_MULTIPLIER * toastDisplayCount;

            return $"Message {queueItem.MessageId}: " +
                   $"Score = (1000 × {toastDisplayCount}) + (1000 - {queueItem.Priority}) " +
                   $"= {displayComponent} + {priorityComponent} = {queueItem.Score}";
        }
    }
}
