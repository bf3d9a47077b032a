/*
 * Exercises ConfigUtility as a plug-in calls it, through a PluginHostInvokerV1 over a PluginHost
 * on a TestHost whose deviceConfig.json is replaced by Policy. xUnit builds a new instance per
 * test, so each test gets its own state copy, which Dispose deletes. A dataset is expected to
 * count as enabled only when its entry exists, is enabled and gets an applicability reply naming
 * the same request.
 */
using System;
using Evritra.PluginUtilities;
using Evritra.Tests;
using PluginUtilities;
using UdcHost;
using Xunit;

namespace Evritra.PluginUtilities.Tests
{
    /// <summary>ConfigUtility called by a plug-in through UdcHost's host object.</summary>
    public class ConfigUtilityTests : IDisposable
    {
        /// <summary>
        /// The four ids match the four dataset entries in Policy, in order; the first entry spells
        /// its id in lowercase, yet the tests expect it to be found.
        /// </summary>
        private static readonly Guid Enabled = new Guid("0F9D8876-1111-4A2B-9C3D-000000000001");
        private static readonly Guid Disabled = new Guid("0F9D8876-1111-4A2B-9C3D-000000000002");
        private static readonly Guid NotApplicable = new Guid("0F9D8876-1111-4A2B-9C3D-000000000003");
        private static readonly Guid NoFilter = new Guid("0F9D8876-1111-4A2B-9C3D-000000000004");

        /// <summary>
        /// Enabled has a windows filter and settings, Disabled is switched off, NotApplicable
        /// filters on linux, and NoFilter has no filter list.
        /// </summary>
        private const string Policy = @"{""udc_config"":{
  ""telemetry_policy"":{""datasets"":[
    {""dataset_id"":""0f9d8876-1111-4a2b-9c3d-000000000001"",""dataset_enable"":true,""applicability_filter"":[{""os"":""windows""}],""dataset_settings"":{""a"":1}},
    {""dataset_id"":""0F9D8876-1111-4A2B-9C3D-000000000002"",""dataset_enable"":false,""applicability_filter"":[]},
    {""dataset_id"":""0F9D8876-1111-4A2B-9C3D-000000000003"",""dataset_enable"":true,""applicability_filter"":[{""os"":""linux""}]},
    {""dataset_id"":""0F9D8876-1111-4A2B-9C3D-000000000004"",""dataset_enable"":true}]},
  ""config_policy"":{""app_settings"":[{""application_id"":""46C44A27-EAAD-4593-9AA0-8FA0F87BF955"",""settings"":{""general"":{""eServicesApiKey"":""key-1""}}}]}}}";

        private readonly TestHost _host = new TestHost();
        private readonly PluginHostInvokerV1 _invoker;

        public ConfigUtilityTests()
        {
            // Written before the invoker exists, overwriting the sample file in this test's copy,
            // so the host's device config text is exactly Policy.
            _host.WriteState("deviceConfig.json", Policy);
            _invoker = new PluginHostInvokerV1(new PluginHost(_host.Host, new LoadedPlugin { Name = "Probe" }));
        }

        public void Dispose() => _host.Dispose();

        [Fact]
        public void ParsedConfigPolicyAndAppSettings_ComeFromTheHostsDeviceConfig()
        {
            Assert.Equal(Policy, ConfigUtility.GetParsedConfigPolicy(_invoker));
            // A lowercase id against the uppercase entry shows that app ids are matched regardless
            // of case.
            var settings = ConfigUtility.GetAppSettingsFromConfig("46c44a27-eaad-4593-9aa0-8fa0f87bf955", _invoker);
            Assert.Equal("key-1", settings.Settings.General.eServicesApiKey);
            Assert.Null(ConfigUtility.GetAppSettingsFromConfig("00000000-0000-0000-0000-000000000000", _invoker, Policy));
        }

        [Fact]
        public void DatasetLookup_IsEnabledOnlyWhenPresentEnabledAndApplicable()
        {
            Assert.True(ConfigUtility.IsDatasetEnabledInConfig(Policy, Enabled, _invoker));
            Assert.Equal(1, (int)ConfigUtility.GetDatasetFromConfig(Policy, Enabled, _invoker)["dataset_settings"]["a"]);
            // The enabled check sent an applicability request through the host, which printed it.
            Assert.Contains("Test-Applicability", _host.Output);

            // A disabled flag, a non-matching filter, a missing filter and an unknown id each give
            // false and null.
            foreach (var id in new[] { Disabled, NotApplicable, NoFilter, Guid.NewGuid() })
            {
                Assert.False(ConfigUtility.IsDatasetEnabledInConfig(Policy, id, _invoker));
                Assert.Null(ConfigUtility.GetDatasetFromConfig(Policy, id, _invoker));
            }
            Assert.False(ConfigUtility.IsDatasetEnabledInConfig("{not json", Enabled, _invoker));
            Assert.Null(ConfigUtility.GetDatasetFromConfig("", Enabled, _invoker));
        }

        [Fact]
        public void ApplicabilityReplyForAnotherRequestId_IsNotApplicable()
        {
            var host = new OtherIdHost();
            Assert.False(ConfigUtility.IsDatasetEnabledInConfig(Policy, Enabled, new PluginHostInvokerV1(host)));
            // The reply's id differs from the request's commandId, so the utility rejects it and
            // logs the mismatch through LogMessage.
            Assert.Contains("is not same with the commandId:another-id", host.Log);
        }

        /// <summary>A host whose applicability reply names another request.</summary>
        public class OtherIdHost
        {
            public string Log = "";
            public string Send(string command, string data) =>
                "{\"isSuccess\":true,\"cppCliMessage\":{\"response\":{\"data\":\"{\\\"id\\\":\\\"another-id\\\",\\\"isApplicable\\\":\\\"true\\\"}\"}}}";
            public string SendToTarget(string command, string data, string targetId, string targetName) => null;
            public void LogMessage(int level, string text) => Log += text + "\n";
        }
    }
}
