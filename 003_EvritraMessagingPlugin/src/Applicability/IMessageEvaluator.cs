/*
 * Contract for one message-eligibility check: it evaluates a message into a result and reports its
 * evaluator kind.
 */
using Evritra.MessagingPlugin.Common;
using Evritra.MessagingPlugin.DigestHandler;

namespace Evritra.MessagingPlugin.Applicability
{
    public interface IMessageEvaluator
    {
        MessageEvaluationResult EvaluateMessage(Message message, EvaluateParams evaluateParams);

        EvaluatorType GetType();
    }
}
