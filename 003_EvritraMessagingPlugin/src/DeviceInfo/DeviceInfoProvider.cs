/*
 * Reads the device serial number and manufacturer once from the shared machine-information cache
 * and keeps them in static fields for all instances. It derives a stable 0–100 bucket value from a
 * salted SHA-256 hash of the serial for variant selection, and reports whether the manufacturer
 * matches a fixed name. Read failures are logged and leave the values empty.
 */
using Evritra.MessagingPlugin.Utils;
using PluginUtilities;
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Evritra.MessagingPlugin.DeviceInfo
{
    public class DeviceInfoProvider : IDeviceInfoProvider
    {
        private const string _salt = "SALT_PLACEHOLDER";
        /// <summary>
        /// Static, so a value loaded by one instance serves every later instance; the constructor
        /// reloads only while a value is blank.
        /// </summary>
        private static string _deviceSerialNumber = "";
        private static string _deviceManufacturer = "";
        private static string DeviceSerialNumber { get { return _deviceSerialNumber; } set { _deviceSerialNumber = value; } }
        private static string DeviceManufacturer { get { return _deviceManufacturer; } set { _deviceManufacturer = value; } }

        public DeviceInfoProvider()
        {
            if (string.IsNullOrWhiteSpace(DeviceSerialNumber))
            {
                GetRealSerialNumber();
            }

            if (string.IsNullOrWhiteSpace(DeviceManufacturer))
            {
                GetDeviceManufacturer();
            }
        }

        private void GetRealSerialNumber()
        {
            try
            {
                var machineInfoReader = new MachineInformationCacheReader();
                machineInfoReader.GetDataFromMachineInfoFile(out var infos, MachineInformationCacheReader.KeyForSerialNumber);
                // TryGetValue writes straight into the static field and sets it to null when the
                // key is missing or the cache could not be read, so the next construction tries
                // again.
                infos.TryGetValue(MachineInformationCacheReader.KeyForSerialNumber, out _deviceSerialNumber);
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogDebug("Exception getting serial number: " + ex.Message, "GetRealSerialNumber");
            }
        }

        private void GetDeviceManufacturer()
        {
            try
            {
                var machineInfoReader = new MachineInformationCacheReader();
                machineInfoReader.GetDataFromMachineInfoFile(out var infos, MachineInformationCacheReader.KeyForDeviceManufacturer);
                infos.TryGetValue(MachineInformationCacheReader.KeyForDeviceManufacturer, out _deviceManufacturer);
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogDebug("Exception getting device manufacturer: " + ex.Message, "GetDeviceManufacturer");
            }
        }

        /// <summary>
        /// Ordinal case-insensitive comparison; a null or empty manufacturer gives false.
        /// </summary>
        public bool IsEvritraDevice() => !string.IsNullOrEmpty(DeviceManufacturer) && string.Equals(DeviceManufacturer, "evritra", StringComparison.OrdinalIgnoreCase);

        public int GetVariantTargetValue()
        {
            // -1 means no value could be computed: the serial is empty or hashing failed.
            int pctBatch =  - 1;

            try
            {
                string serial = DeviceSerialNumber;
                if (!string.IsNullOrEmpty(serial))
                {
                    string inputForSHA256 = _salt + serial;
                    using (var sha = SHA256.Create())
                    {
                        // The hash becomes uppercase hex without dashes, its first three digits
                        // are parsed as 0–4095 and scaled to 0–100 with integer division; for
                        // example "800" is 2048, and 2048 * 100 / 4095 = 50, while "FFF" gives
                        // 100.
                        pctBatch = int.Parse(BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(inputForSHA256))).Replace("-", "").Substring(0, 3).ToLowerInvariant(), NumberStyles.HexNumber) * 100 / 4095;
                    }
                }
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogDebug($"GetVariantTargetValue: Exception occurred, reason: {ex.Message}", "GetVariantTargetValue");

            }

            return pctBatch;
        }

        public string GetDeviceSerialNumber()
        {
            return DeviceSerialNumber;
        }

    }
}
