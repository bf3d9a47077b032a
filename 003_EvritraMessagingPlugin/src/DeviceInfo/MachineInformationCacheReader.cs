using Evritra.MessagingPlugin.Utils;
using Newtonsoft.Json.Linq;
using PluginUtilities;
using System;
using System.Collections.Generic;
using System.IO;

namespace Evritra.MessagingPlugin.DeviceInfo
{
    public class MachineInformationCacheReader
    {
        private const string UdcMachineInfoFile = "machineinformationcached.json";
        public const string KeyForCountry = "os_region";
        public const string KeyForDeviceModel = "device_mt";
        public const string KeyForSerialNumber = "serial_number";
        public const string KeyForDeviceManufacturer = "device_manufacturer";

        public MachineInformationCacheReader()
        {
        }

        /// <summary>
        /// Get all the requested values from the MachineInformationCached.json file by using relative
        ///      key that plugin host shared.
        /// </summary>
        /// <param name="values">It is empty if failed to get the values</param>
        /// <param name="keys">It indicates the key you want to get</param>
        /// <returns>True if the file could be read and parsed, otherwise false</returns>
        public bool GetDataFromMachineInfoFile(out Dictionary<string, string> values, params string[] keys)
        {
            // Created before the try, so the out value is never null, even when the read or parse
            // fails.
            values = new Dictionary<string, string>();
            try
            {
                // Resolves to
                // <CommonApplicationData>/evritra/udc/shared/machineinformationcached.json.
                string machineInfoFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "evritra/udc/shared", MachineInformationCacheReader.UdcMachineInfoFile);
                string fileContent = FileWrapper.GetInstance().ReadAllText(machineInfoFile);
                JObject udcInfos = JObject.Parse(fileContent);
                foreach (var key in keys)
                {
                    JToken token = "";
                    // Keys absent from the file are skipped, not added as empty, so callers must
                    // use TryGetValue on the result.
                    if (udcInfos.TryGetValue(key, out token))
                    {
                        // A key passed twice makes Add throw. The catch then returns false, with
                        // only the values read so far.
                        values.Add(key, token.ToString());
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

}
