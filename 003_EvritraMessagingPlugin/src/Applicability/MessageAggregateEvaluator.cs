using System.Collections.Generic;
using Evritra.MessagingPlugin.Common;
using Evritra.MessagingPlugin.DigestHandler;
using PluginUtilities;

namespace Evritra.MessagingPlugin.Applicability
{
    /// <summary>
    /// Encapsulates and exposes a series of inidividual message evaluation methods which either pass or fail.
    /// </summary>
    public class MessageAggregateEvaluator : IMessageEvaluator
    {
        /// <summary>
        /// Evaluators run in the order they were added, and that order decides which failure is
        /// reported.
        /// </summary>
        private List<IMessageEvaluator> _evaluators = new List<IMessageEvaluator>();

        /// <summary>
        /// Duplicates are not checked, so adding one twice runs it twice.
        /// </summary>
        public void AddEvaluator(IMessageEvaluator evaluator)
        {
            PluginHostSingleton.LogDebug($"Adding evaluator of type: {evaluator.GetType()} to aggregate evaluator.", "AddEvaluator");
            _evaluators.Add(evaluator);
        }

        /// <summary>
        /// Evaluates a message for applicability using all registered evaluators in the aggregate.
        /// If any evaluator fails, results in failure with specified reason. If all pass, result is success.
        /// </summary>
        /// <returns>MessageEvaluationResult, returns true if all evaluators pass, false if any evaluator fails</returns>
        public MessageEvaluationResult EvaluateMessage(Message message, EvaluateParams evaluateParams)
        {
            PluginHostSingleton.LogDebug($"Starting aggregate evaluation for message with id: {message.Id}", "EvaluateMessage");
            foreach (var eval in _evaluators)
            {
                EvaluatorType evalType = eval.GetType();
                // Excludes by evaluator type, so every evaluator sharing that type is skipped.
                if (evaluateParams.ExcludeEvaluators.Contains(evalType))
                {
                    PluginHostSingleton.LogDebug($"Skipping evaluator {evalType.ToString()} for message id: {message.Id} because it is in ExcludeEvaluators.", "EvaluateMessage");
                    continue;
                }
                PluginHostSingleton.LogDebug($"Evaluating message id: {message.Id} with evaluator: {evalType.ToString()}", "EvaluateMessage");
                // The same params object goes to each evaluator, including nested aggregates.
                var result = eval.EvaluateMessage(message, evaluateParams);
                if (!result.IsEligible)
                {
                    PluginHostSingleton.LogDebug($"Message with id: {message.Id} failed in evaluation: {evalType.ToString()}" , "EvaluateMessage");
                    PluginHostSingleton.LogDebug($"FailureReason: {result.FailureReason}, NotDisplayReason: {result.NotDisplayReason}, StatusType: {result.StatusType}", "EvaluateMessage");
                    // Stops at the first failure and returns that evaluator's result unchanged, so
                    // its reasons and status type reach the caller.
                    return result;
                }
            }
            PluginHostSingleton.LogDebug($"Message with id: {message.Id} passed all evaluators.", "EvaluateMessage");
            // An empty list, or one where every evaluator is excluded, also passes.
            return new MessageEvaluationResult(true);
        }

        public bool HasEvaluators()
        {
            if (_evaluators.Count == 0)
            {
                PluginHostSingleton.LogDebug("Aggregate evaluator has no evaluators.", "HasEvaluators");
                return false;
            }
            PluginHostSingleton.LogDebug($"Aggregate evaluator has {_evaluators.Count} evaluators.", "HasEvaluators");
            return true;
        }

        /// <summary>
        /// Explicit implementation, so object.GetType still returns the CLR type on a class
        /// reference.
        /// </summary>
        EvaluatorType IMessageEvaluator.GetType()
        {
            return EvaluatorType.Aggregate;
        }
    }
}
