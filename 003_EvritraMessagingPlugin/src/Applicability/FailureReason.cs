namespace Evritra.MessagingPlugin.Applicability
{
    /// <summary>
    /// Failure reasons the evaluators report in MessageEvaluationResult.FailureReason; they reach
    /// LCP as failure_reason.
    /// </summary>
    public static class FailureReason
    {
        public const string None = "";
        public const string appNotificationFailure = "appNotificationFailure";
        public const string globalNotificationFailure = "globalNotificationFailure";
        public const string categoryPolicyFailure = "categoryPolicyFailure";
    }
}
