using Evritra.MessagingPlugin.DigestHandler;
using System.Collections.Generic;

namespace Evritra.MessagingPlugin.Phases
{
    /// <summary>
    /// Contains information about the phase when the message processing phase is started. This class must be extended for all phase-specific information.
    /// </summary>
    public class MessagePhaseInfo
    {
        /// <summary>
        /// Interval in milliseconds after which the phase should do its operation.
        /// </summary>
        public int StartDelayInMilliseconds { get; private set; }

        /// <summary>
        /// Represents a list of messages that are being processed in this phase.
        /// </summary>
        public List<Message> Messages { get; private set; }

        /// <summary>
        /// Indicates whether the queue should be cleared before processing this phase.
        /// </summary>
        public bool ShouldClearQueue { get; private set; }

        /// <summary>
        /// Interval in milliseconds between launching of the 2 messages in this phase.
        /// </summary>
        public int GlobalSpacingInMilliseconds { get; private set; }

        public MessagePhaseInfo(int startDelayInMilliseconds, int globalSpacingInMilliseconds)
        {
            StartDelayInMilliseconds = startDelayInMilliseconds;
            // Starts empty and clears the queue; this form is used for the show phase, which reads
            // the persisted queue rather than this list.
            Messages = new List<Message>();
            ShouldClearQueue = true;
            GlobalSpacingInMilliseconds = globalSpacingInMilliseconds;
        }

        /// <summary>
        /// Leaves GlobalSpacingInMilliseconds at 0, so a phase built this way never waits between
        /// messages.
        /// </summary>
        public MessagePhaseInfo(int startDelayInMilliseconds, List<Message> messages, bool shouldClearQueue)
        {
            StartDelayInMilliseconds = startDelayInMilliseconds;
            Messages = messages;
            ShouldClearQueue = shouldClearQueue;
        }
    }
}
