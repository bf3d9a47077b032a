using System.Collections.Generic;
using Evritra.MessagingPlugin.Common;
using Evritra.MessagingPlugin.Telemetry;

namespace Evritra.MessagingPlugin.Applicability
{
    /// <summary>
    /// Represents the result of a message evaluation, indicating whether the message is eligible or not, and providing details about the evaluation.
    /// </summary>
    public class MessageEvaluationResult
    {
        /// <summary>
        /// False means at least one evaluator rejected the message.
        /// </summary>
        public bool IsEligible { get; set; }
        public string FailureReason { get; set;}
        public string NotDisplayReason { get; set; }
        public TelemetryUtils.MessageStatusType StatusType { get; set; }
        public bool IsOneTimeRecord { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="MessageEvaluationResult"/> class with the specified eligibility status.
        /// </summary>
        public MessageEvaluationResult(bool isEligible)
        {
            IsEligible = isEligible;
            IsOneTimeRecord = false;
            // The status type follows eligibility at construction; callers may set a different one
            // afterward.
            StatusType = isEligible ? TelemetryUtils.MessageStatusType.Enqueue : TelemetryUtils.MessageStatusType.Failure;
            // "none" rather than null, so logs and telemetry always get a value.
            NotDisplayReason = "none";
        }
    }

    /// <summary>
    /// Parameters used for message evaluation.
    /// </summary>
    public class EvaluateParams
    {
        public bool OnDemand { get; set; }
        /// <summary>
        /// Public field, not a property; the constructor always sets an empty list, so it is
        /// non-null unless replaced.
        /// </summary>
        public List<EvaluatorType> ExcludeEvaluators;
        /// <summary>
        /// Initializes a new instance of the <see cref="EvaluateParams"/> class.
        /// </summary>
        public EvaluateParams(bool onDemand)
        {
            OnDemand = onDemand;
            ExcludeEvaluators = new List<EvaluatorType>();
        }
    }
}
