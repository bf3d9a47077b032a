/*
 * Exposes a display name and numeric product state for one management object.
 */
namespace Evritra.MessagingPlugin.AVStatusChecker
{
    public interface IManagementObjectWrapper
    {
        string DisplayName { get; }

        uint ProductState { get; }
    }
}
