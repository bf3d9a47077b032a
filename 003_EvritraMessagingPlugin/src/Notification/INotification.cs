/*
 * Contract for showing a message, hiding it and asking whether one is on screen. Popup
 * notifications add a show slot keyed by message id: TryAcquireShowSlot reports whether the slot
 * was obtained, and ReleaseShowSlot frees it.
 */
using Evritra.MessagingPlugin.DigestHandler;
using System.Threading.Tasks;

namespace Evritra.MessagingPlugin.Notification
{
    public interface INotification
    {
        bool IsShowingMessage();

        System.Threading.Tasks.Task Show(Message message, string requestId, string data, bool onDemand);

        string HideMessage(string data);
    }

    public interface IPopupNotification : INotification
    {
        bool TryAcquireShowSlot(string messageId);

        void ReleaseShowSlot(string messageId);
    }
}
