/*
 * Reads the device config policy, a JSON string the host returns for Get-DeviceConfig, and
 * extracts either one telemetry dataset or one application's settings. A dataset lookup takes the
 * first entry under udc_config.telemetry_policy.datasets whose dataset_id matches ignoring case
 * and whose dataset_enable is true. It then asks the host, through Test-Applicability, whether
 * that entry's applicability_filter holds. Parsing failures are caught, logged through the host
 * invoker and turned into false or null, so a malformed policy looks the same as an absent dataset
 * or app.
 */
using Evritra.PluginUtilities;
using Evritra.Udc.ClientBroker.Dotnet;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace PluginUtilities
{
    public class ConfigUtility
    {
        /// <summary>
        /// Tags the request with a fresh GUID and accepts the reply only if it echoes that id. A
        /// reply for any other request is logged and counts as not applicable. Null fields are left
        /// out of the request JSON.
        /// </summary>
        static bool TestApplicability(PluginHostInvokerV1 _pluginHostInvoker, List<Dictionary<string, string>> applicabilityFilters)
        {
			var evaluateTestApplicabilityRequest = new TestAplicabilityData();
			evaluateTestApplicabilityRequest.filters = applicabilityFilters;
			evaluateTestApplicabilityRequest.id = Guid.NewGuid().ToString();

			JsonSerializerSettings settings = new JsonSerializerSettings();
			settings.NullValueHandling = NullValueHandling.Ignore;

			string retVal = _pluginHostInvoker.Send("Test-Applicability", JsonConvert.SerializeObject(evaluateTestApplicabilityRequest, settings));

            try
            {
				// A null reply from Send makes this deserialize throw, which the catch turns into
				// false. A missing isApplicable converts to false without throwing.
				var result = JsonConvert.DeserializeObject<Result>(retVal);
				var requestData = result.cppCliMessage.response.data;
				var response = JObject.Parse(requestData);
				var filterId = response["id"]?.ToString();
				var status = Convert.ToBoolean(response["isApplicable"]);
				// For example, if the reply's id is null or a different GUID, the comparison fails
				// and the method logs the mismatch and returns false.
				if (evaluateTestApplicabilityRequest.id == filterId)
				{
					_pluginHostInvoker.LogMessage(LogSeverity.Info, MethodBase.GetCurrentMethod().Name + "::the applicability filter for filterId: " + evaluateTestApplicabilityRequest.id + " status: " + status);
					return status;
				}
				else
				{
					_pluginHostInvoker.LogMessage(LogSeverity.Info, MethodBase.GetCurrentMethod().Name + "::the filterId:" + evaluateTestApplicabilityRequest.id + " is not same with the commandId:" + filterId);
				}

			}
			catch (Exception ex)
            {
				_pluginHostInvoker.LogMessage(LogSeverity.Error, MethodBase.GetCurrentMethod().Name + "::Exception thrown " + ex.Message);
			}
			return false;
        }

        /// <summary>
        /// Converts applicability_filter into a list of string-keyed dictionaries and hands it to
        /// TestApplicability. A dataset without a usable filter array is never treated as
        /// applicable.
        /// </summary>
        static bool ApplyApplicabilityFilter(JObject datasetObject, PluginHostInvokerV1 _pluginHostInvoker)
        {
            var applicabilityFilters = datasetObject["applicability_filter"].ToObject<JArray>();
            if (applicabilityFilters != null)
            {
                var applicabilityFilter = applicabilityFilters.ToObject<List<Dictionary<string, string>>>();
                return TestApplicability(_pluginHostInvoker, applicabilityFilter);
            }
            return false;
        }

        /// <summary>
        /// Returns true only when the dataset is listed, enabled and accepted by the host's
        /// applicability test. An entry with dataset_enable false is dropped by the Where, so the
        /// method returns false without contacting the host.
        /// </summary>
        public static bool IsDatasetEnabledInConfig(string configPolicy, Guid datasetID, PluginHostInvokerV1 _pluginHostInvoker)
        {
            try
            {
                // A null invoker also returns false. The ?. stops the warning call from throwing
                // in that case.
                if (string.IsNullOrEmpty(configPolicy) || datasetID == Guid.Empty || _pluginHostInvoker == null)
                {
                    _pluginHostInvoker?.LogMessage(LogSeverity.Warning, MethodBase.GetCurrentMethod().Name + "::empty configPolicy or datasetID");
                    return false;
                }

                var config = JObject.Parse(configPolicy);
                // If udc_config, telemetry_policy or datasets is missing, the indexer chain throws
                // and control lands in the catch. Guid.ToString gives the lowercase hyphenated
                // form, and the ignore-case comparison accepts an uppercase id in the policy.
                // FirstOrDefault means a later duplicate entry is ignored.
                var enabledDataset = config["udc_config"]["telemetry_policy"]["datasets"].ToObject<JArray>()
                    .Where(o =>
                        string.Equals(o["dataset_id"].ToString(), datasetID.ToString(), StringComparison.OrdinalIgnoreCase) &&
                        o["dataset_enable"].ToObject<bool>()
                    ).Select(o => (JObject)o).FirstOrDefault();

                if (enabledDataset != null)
                {
                    return ApplyApplicabilityFilter(enabledDataset, _pluginHostInvoker);
                }
            }
            catch (Exception ex)
            {
                _pluginHostInvoker.LogMessage(LogSeverity.Warning, MethodBase.GetCurrentMethod().Name + "::exception thrown : " + ex.Message);
            }

            return false;
        }
     
        /// <summary>
        /// Does the same lookup and applicability check as IsDatasetEnabledInConfig but returns the
        /// dataset JObject itself. A change to the selection rules has to be made in both methods
        /// to keep them in agreement.
        /// </summary>
        public static JObject GetDatasetFromConfig(string configPolicy, Guid datasetID, PluginHostInvokerV1 _pluginHostInvoker)
        {
            try
            {
                if (string.IsNullOrEmpty(configPolicy) || datasetID == Guid.Empty || _pluginHostInvoker == null)
                {
                    _pluginHostInvoker?.LogMessage(LogSeverity.Warning, MethodBase.GetCurrentMethod().Name + "::empty configPolicy or datasetID");
                    return null;
                }

                var config = JObject.Parse(configPolicy);
                var enabledDataset = config["udc_config"]["telemetry_policy"]["datasets"].ToObject<JArray>()
                    .Where(o =>
                        string.Equals(o["dataset_id"].ToString(), datasetID.ToString(), StringComparison.OrdinalIgnoreCase) &&
                        o["dataset_enable"].ToObject<bool>()
                    ).Select(o => (JObject)o).FirstOrDefault();

                // The && short-circuits, so the host is asked only when an enabled entry exists.
                if (enabledDataset != null && ApplyApplicabilityFilter(enabledDataset, _pluginHostInvoker))
                {
                    return enabledDataset;
                }
            }
            catch (Exception ex)
            {
                _pluginHostInvoker.LogMessage(LogSeverity.Warning, MethodBase.GetCurrentMethod().Name + "::exception thrown : " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Requests the device config with empty data and unwraps the JSON held in
        /// cppCliMessage.response.data. It returns that JSON's configPolicy field, itself a JSON
        /// string that the other methods parse again. Returns null on an empty reply or a parse
        /// failure.
        /// </summary>
        public static string GetParsedConfigPolicy(PluginHostInvokerV1 _pluginHostInvoker)
        {
            var configPolicyValue = _pluginHostInvoker.Send("Get-DeviceConfig", "");
            if (!string.IsNullOrEmpty(configPolicyValue))
            {
                try {
                    var result = JsonConvert.DeserializeObject<Result>(configPolicyValue);
                    var data = result.cppCliMessage.response.data;
                    var configPolicy = JObject.Parse(data);
                    return configPolicy["configPolicy"].Value<string>();
                }
                catch (Exception ex)
                {
                    _pluginHostInvoker.LogMessage(LogSeverity.Warning,
                        "GetParsedConfigPolicy - Exception occured while parsing configPolicy. " + ex.Message);
                }
                
            }
            else
            {
                _pluginHostInvoker.LogMessage(LogSeverity.Warning, "GetParsedConfigPolicy - ConfigPolicy is null or empty.");
            }
            return null;
        }

        /// <summary>
        /// Uses the supplied policy when one is passed and otherwise fetches the latest from the
        /// host, so a caller that already holds it saves a round trip. The result is the first
        /// app_settings entry whose application_id matches appID ignoring case. It is null when
        /// nothing matches or parsing fails.
        /// </summary>
        public static AppSetting GetAppSettingsFromConfig(string appID, PluginHostInvokerV1 _pluginHostInvoker, string configPolicy = null)
        {
            _pluginHostInvoker.LogMessage(LogSeverity.Info, "GetAppSettingsFromConfig.");

            if (string.IsNullOrEmpty(configPolicy))
            {
                _pluginHostInvoker.LogMessage(LogSeverity.Info, "GetAppSettingsFromConfig : Getting latest configPolicy.");
                configPolicy = GetParsedConfigPolicy(_pluginHostInvoker);
            }
          
            if (!string.IsNullOrEmpty(configPolicy))
            {
                try
                {
                    var appSettingList = JObject.Parse(configPolicy)["udc_config"]["config_policy"]["app_settings"].ToObject<JArray>();
                    foreach (var appConfig in appSettingList)
                    {
                        var appSettingObject = (JObject) appConfig;
                        // A null appID, or an entry without application_id, throws here and ends
                        // in the catch, which returns null.
                        if (appSettingObject["application_id"].ToString().ToLower() == appID.ToLower())
                        {
                            // Round-trips the entry through its JSON text so that the JsonProperty
                            // mappings on AppSetting decide which keys fill which properties.
                            return JsonConvert.DeserializeObject<AppSetting>(appSettingObject.ToString());
                        }
                    }
                }
                catch (Exception ex)
                {
                    _pluginHostInvoker.LogMessage(LogSeverity.Warning, "GetAppSettingsFromConfig: Exception occured on parsing appsetting. " + ex.Message);
                }
            }
            return null;
        }
    }
}
