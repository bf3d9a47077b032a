/*
 * Exposes two properties of a WMI management object through an interface: the display name as text
 * or null, and the product state, which falls back to 0 when absent.
 */
using System.Management;

namespace Evritra.MessagingPlugin.AVStatusChecker
{
    public class ManagementObjectWrapper : IManagementObjectWrapper
    {
        private readonly ManagementObject _managementObject;

        public ManagementObjectWrapper(ManagementObject managementObject)
        {
            _managementObject = managementObject;
        }

        public string DisplayName =>  _managementObject["displayName"]?.ToString();
        public uint ProductState => (uint)(_managementObject["productState"] ?? 0u);
    }
}
