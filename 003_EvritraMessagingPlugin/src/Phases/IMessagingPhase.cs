/*
 * One processing stage that can be executed with phase info, stopped, and polled.
 */
namespace Evritra.MessagingPlugin.Phases
{
    public interface IMessagingPhase
    {
        void Execute(MessagePhaseInfo phaseInfo);

        void Stop();

        bool IsRunning();
    }
}
