/*
 * Supplies device details: a variant target value, the serial number, and a device-kind check.
 */
namespace Evritra.MessagingPlugin.DeviceInfo
{
    public interface IDeviceInfoProvider
    {
        int GetVariantTargetValue();

        string GetDeviceSerialNumber();

        bool IsEvritraDevice();
    }
}
