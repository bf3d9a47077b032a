/*
 * Supplies the sampling setup for device utilization metrics. The constructor builds a fixed list
 * of sensor requirements and adds a CPU temperature sensor that depends on the vendor read from
 * the registry. SampleRate is a fixed 15 seconds. SampleWindow is read lazily from the plugin's
 * custom settings and defaults to 15 minutes. IsDeviceUtilizationMetricsDatasetEnabledInConfig
 * parses a policy JSON and asks the host to test the dataset's applicability filters. The
 * constructor stores the host in a static field that SampleWindow and the policy check use, so an
 * instance is created before either is read.
 */
using LibreHardwareMonitor.Hardware;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PluginUtilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;

using Evritra.Udc.ClientBroker.Dotnet;
using Evritra.CoreTelemetryPlugin;

namespace CoreTelemetryPlugin.Device_Utilization.HwMonitor
{
    internal class RequirementsProvider
    {
        private readonly IEnumerable<Requirement> _requirements;

        /// <summary>
        /// Stays null until custom settings supply a window; once set, it is never reloaded.
        /// </summary>
        private static TimeSpan? _sampleWindow;
        /// <summary>
        /// Static, so the most recently constructed instance's host is the one every static member
        /// uses.
        /// </summary>
        private static Evritra.PluginUtilities.PluginHostInvokerV1 _pluginHostInvoker = null;
        public static TimeSpan SampleRate => new TimeSpan(0, 0, 15);
        public static TimeSpan SampleWindow
        {
            get 
            {
                // Every read retries the lookup until a value is found, so a missing setting costs
                // a settings query on each access.
                EnsureSampleWindowAndRateLoaded(_pluginHostInvoker);
                return _sampleWindow ?? new TimeSpan(0, 15, 0);
            }
            
        }

        public RequirementsProvider(Evritra.PluginUtilities.PluginHostInvokerV1 host)
        {
            _pluginHostInvoker = host;
            var requirements = new List<Requirement>
            {
                //aggregate == false reports metrics as is
                //aggregate == true aggregates values reported by all sensors and presents result as sum
                new Requirement(HardwareType.Cpu, SensorType.Load, "CPU Total", false),
                new Requirement(HardwareType.Memory, SensorType.Load, "Memory", false),
                new Requirement(HardwareType.GpuNvidia, SensorType.Load, "GPU Core", false),
                new Requirement(HardwareType.GpuNvidia, SensorType.Temperature, "GPU Core", false),
                new Requirement(HardwareType.GpuIntel, SensorType.Load, "D3D 3D", false),
                new Requirement(HardwareType.Storage, SensorType.Load, "Used Space", false),
                new Requirement(HardwareType.Storage, SensorType.Temperature, "Temperature", false),
                // Battery charge level in percentage (ratio of current charge level to fully charged capacity, this is what is shown on the task bar)
                new Requirement(HardwareType.Battery, SensorType.Level, "Charge Level", false),
            };

            // GetCpuName returns "Intel" for any unrecognized processor, so the AMD branch runs
            // only when the name contains "AMD" and not "Intel"; each call reads the registry
            // again.
            if (GetCpuName() == "Intel")
            {
                requirements.Add(new Requirement(HardwareType.Cpu, SensorType.Temperature, "Core Average"));
            } // intentional skipping of else as there can be no machine for a different CPU  
            else if (GetCpuName() == "AMD")
            {
                requirements.Add(new Requirement(HardwareType.Cpu, SensorType.Temperature, "Core (Tctl/Tdie)"));
            }
            
            _requirements = requirements; 
        }

        public IEnumerable<Requirement> GetRequirements()
        {
            return _requirements;
        }

        /// <summary>
        /// Returns true only when an entry with the fixed dataset id is enabled, has at least one
        /// applicability filter, and the host answers that test with the same id and isApplicable
        /// equal to the string "true". Every other path, including an enabled entry with no
        /// filters, ends at false.
        /// </summary>
        public bool IsDeviceUtilizationMetricsDatasetEnabledInConfig(string configPolicy)
        {
            try
            {
                JObject jsonPolicyObject = JObject.Parse(configPolicy);
                // The policy must contain udc_config.telemetry_policy.datasets; a missing key
                // throws and is caught below, giving false.
                JArray jArrayObject = jsonPolicyObject["udc_config"]["telemetry_policy"]["datasets"].ToObject<JArray>();
                foreach (JObject dataset in jArrayObject)
                {
                    // A missing dataset_enable key throws on ToObject and also ends the whole
                    // check as false.
                    if (dataset["dataset_id"].ToString() == "0F9D8876-4808-42C0-A508-150E828D0AA5" && dataset["dataset_enable"].ToObject<bool>())
                    {
                        JArray filterArray = dataset["applicability_filter"].ToObject<JArray>();
                        List<Dictionary<string, string>> applicability_filter = new List<Dictionary<string, string>>();
                        if (filterArray != null)
                        {
                            foreach (JObject filter in filterArray)
                            {
                                // Each filter object becomes a string dictionary, and the list is
                                // sent as one test request.
                                Dictionary<string, string> dict = filter.ToObject<Dictionary<string, string>>();
                                applicability_filter.Add(dict);
                            }
                        }

                        if (applicability_filter != null && applicability_filter.Any())
                        {
                            // A fresh id per request lets the reply be matched to this test;
                            // replies carrying another id are ignored.
                            var testFiltersId = Guid.NewGuid().ToString();
                            var filtersCommand = new PluginUtilities.TestAplicabilityData();
                            filtersCommand.filters = applicability_filter;
                            filtersCommand.id = testFiltersId;
                            var settings = new JsonSerializerSettings
                            {
                                NullValueHandling = NullValueHandling.Ignore
                            };
                            // The host answers synchronously; the reply wraps the test result as a
                            // JSON string in cppCliMessage.response.data.
                            var response = _pluginHostInvoker.Send("Test-Applicability", Newtonsoft.Json.JsonConvert.SerializeObject(filtersCommand, settings));
                            try
                            {
                                var commandResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<Result>(response);
                                var applicabilityRes = JObject.Parse(commandResponse.cppCliMessage.response.data);
                                string returnId = applicabilityRes["id"]?.ToString();
                                string msg = applicabilityRes["isApplicable"]?.ToString();
                                if (testFiltersId == returnId)
                                {
                                    if (msg != "true")
                                    {
                                        _pluginHostInvoker.LogMessage(Evritra.PluginUtilities.LogSeverity.Info, $"{MethodInfo.GetCurrentMethod().Name}::the applicability filter not match: {msg}");
                                        return false;
                                    }
                                    else if (msg == "true")
                                    {
                                        _pluginHostInvoker.LogMessage(Evritra.PluginUtilities.LogSeverity.Info, $"{MethodInfo.GetCurrentMethod().Name}::the applicability filter matched!!: {msg}");
                                        return true;
                                    }
                                }
                                else
                                {
                                    // An id mismatch only logs; the loop moves on to the next
                                    // dataset entry.
                                    _pluginHostInvoker.LogMessage(Evritra.PluginUtilities.LogSeverity.Info, $"{MethodInfo.GetCurrentMethod().Name}::the filterId:{testFiltersId} is not same with the commandId:{returnId}");
                                }
                            }
                            catch(Exception ex)
                            {
                                // A malformed reply is logged and treated like a mismatch, not a
                                // failure of the whole check.
                                _pluginHostInvoker.LogMessage(Evritra.PluginUtilities.LogSeverity.Error, $"{MethodInfo.GetCurrentMethod().Name}::exception thrown  : {ex.Message}");
                            }

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _pluginHostInvoker.LogMessage(Evritra.PluginUtilities.LogSeverity.Error, $"{MethodInfo.GetCurrentMethod().Name}::exception thrown : {ex.Message}");
            }
            return false;
        }

        /// <summary>
        /// Reads ProcessorNameString of the first processor under HKLM and matches "Intel" or "AMD"
        /// case-sensitively. A missing key or value, another vendor, or an exception all give
        /// "Intel".
        /// </summary>
        public string GetCpuName()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0"))
                {
                    if (key != null)
                    {
                        Object cpuName = key.GetValue("ProcessorNameString");
                        if(cpuName != null)
                        {
                            if (cpuName.ToString().Contains("Intel"))
                            {
                                return "Intel";
                            }
                            else if (cpuName.ToString().Contains("AMD"))
                            {
                                return "AMD";
                            }
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                _pluginHostInvoker.LogMessage(Evritra.PluginUtilities.LogSeverity.Error, $"{MethodInfo.GetCurrentMethod().Name}::exception thrown : {ex.Message}");
            }
            
            return "Intel";
        }


        /// <summary>
        /// Loads the window once; the custom-settings lookup signals "not found" with
        /// TimeSpan.MinValue, which leaves the field null so later reads try again.
        /// </summary>
        private static void EnsureSampleWindowAndRateLoaded(Evritra.PluginUtilities.PluginHostInvokerV1 pluginHostInvokerV1)
        {
            if(_sampleWindow.HasValue)
            {
                return;
            }
            try
            {
                // The lookup uses the static host while logging goes through the parameter;
                // SampleWindow passes the same static host for both.
                var sampleWindowAndRate = Evritra.CoreTelemetryPlugin.CoreTelemetryPlugin.GetSampleWindowAndRateFromCustomSettings(_pluginHostInvoker);
                if(sampleWindowAndRate != TimeSpan.MinValue)
                {
                    _sampleWindow = sampleWindowAndRate;
                    pluginHostInvokerV1.LogMessage(Evritra.PluginUtilities.LogSeverity.Debug, $"{MethodInfo.GetCurrentMethod().Name}::SampleWindow loaded from custom settings: {_sampleWindow.ToString()}");
                }
                else
                {
                    pluginHostInvokerV1.LogMessage(Evritra.PluginUtilities.LogSeverity.Debug, $"{MethodInfo.GetCurrentMethod().Name}::No SampleWindow found in CustomSettings");
                }
                
            }
            catch(Exception ex)
            {
                pluginHostInvokerV1.LogMessage(Evritra.PluginUtilities.LogSeverity.Error, $"{MethodInfo.GetCurrentMethod().Name}::exception thrown  : {ex.Message}");
            }
        }
    }
}
