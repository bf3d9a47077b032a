/*
 * Kinds of message evaluator, reported through IMessageEvaluator.GetType.
 */
namespace Evritra.MessagingPlugin.Common
{
    public enum EvaluatorType
    {
        MessageCriteria,
        MessageHistory,
        UserPreferences,
        Aggregate
    }
}
