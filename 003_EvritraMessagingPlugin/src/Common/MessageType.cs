/*
 * Visual form of a message; Unknown blocks display in UserPreferencesEvaluator.
 */
namespace Evritra.MessagingPlugin.Common
{
    public enum MessageType
    {
        // Modal
        Popup,

        // Windows Notification
        Toast,

        Unknown
    }
}
