/*
 * Defines the shapes that Newtonsoft.Json reads and writes: the per-application settings tree
 * inside the device config policy, request and response bodies for host commands, and application
 * inventory records. The JsonProperty attributes set the wire names, so a C# property can be
 * renamed but its attribute string has to stay. Several constructors set defaults. Newtonsoft runs
 * the parameterless constructor first and then writes only the keys present in the JSON, so absent
 * fields keep those defaults.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace PluginUtilities
{
    /// <summary>
    /// Holds one entry of the app_settings array. ConfigUtility.GetAppSettingsFromConfig
    /// deserializes the matching entry into this type.
    /// </summary>
    public class AppSetting
    {
        [JsonProperty("application_id")]
        public string ApplicationId { get; set; }
        [JsonProperty("settings")]
        public Settings Settings { get; set; }
    }
    /// <summary>
    /// No constructor fills these sections, so General and appPolicy are null when their keys are
    /// absent and callers need to check them.
    /// </summary>
    public class Settings
    {
        [JsonProperty("general")]
        public General General { get; set; }
        [JsonProperty("app_policy")]
        public AppPolicy appPolicy { get; set; }
    }
    /// <summary>
    /// Triggers, Digest and DisplayPolicy are null when absent. Digest and DisplayPolicy get their
    /// constructor defaults only when their key is present, because only then is an instance
    /// created.
    /// </summary>
    public class General
    {
        [JsonProperty("triggers")]
        public List<Trigger> Triggers { get; set; }
        [JsonProperty("digest")]
        public DigestConfig Digest { get; set; }

        [JsonProperty("displayPolicy")]
        public DisplayPolicy DisplayPolicy { get; set; }

        [JsonProperty("eServicesApiKey")]
        public string eServicesApiKey { get; set; }
    }

    /// <summary>
    /// The constructor creates all four sub-policies up front, so a policy that omits a category
    /// still carries default values. When a category key is present, Newtonsoft fills the existing
    /// instance instead of replacing it.
    /// </summary>
    public class DisplayPolicy
    {
        [JsonProperty("promotional")]
        public DisplayCategory Promotional { get; set; }

        [JsonProperty("informational")]
        public DisplayCategory Informational { get; set; }

        [JsonProperty("functional")]
        public DisplayCategory Functional { get; set; }

        [JsonProperty("global")]
        public GlobalDisplayPolicy Global { get; set; }

        public DisplayPolicy()
        {
            Promotional = new DisplayCategory();
            Informational = new DisplayCategory();
            Functional = new DisplayCategory();
            Global = new GlobalDisplayPolicy();
        }
    }

    /// <summary>
    /// Holds the display limits for one category. Periods, spacing and delay are stored as ISO 8601
    /// duration strings and are never parsed here, so any string is accepted as-is.
    /// </summary>
    public class DisplayCategory
    {
        [JsonProperty("windowPeriod")]
        public string windowPeriod { get; set; }

        [JsonProperty("spacing")]
        public string spacing { get; set; }

        [JsonProperty("windowMaxDisplayCount")]
        public int windowMaxDisplayCount { get; set; }

        [JsonProperty("oobeDelay")]
        public string oobeDelay { get; set; }

        [JsonProperty("disable")]
        public bool disable { get; set; }

        /// <summary>
        /// These fields are static and not readonly. Assigning them changes the defaults for every
        /// DisplayCategory built afterwards, including ones built during deserialization.
        /// </summary>
        public static string DefaultSpacing = "P1D";
        public static string DefaultwindowPeriod = "P1D";

        /// <summary>
        /// With these defaults, windowPeriod and spacing are both P1D (one day), and oobeDelay
        /// stays null until a policy supplies one.
        /// </summary>
        public DisplayCategory()
        {
            this.windowPeriod = DefaultwindowPeriod;
            this.spacing = DefaultSpacing;
            this.windowMaxDisplayCount = 2;
            this.oobeDelay = null;
            this.disable = false;
        }

        /// <summary>
        /// Returns an independent instance, since every member is a string, int or bool and nothing
        /// mutable is shared. A property added to the class also has to be added here, or copies
        /// will carry its constructor default.
        /// </summary>
        public DisplayCategory Copy()
        {
            return new DisplayCategory
            {
                windowPeriod = this.windowPeriod,
                spacing = this.spacing,
                windowMaxDisplayCount = this.windowMaxDisplayCount,
                oobeDelay = this.oobeDelay,
                disable = this.disable
            };
        }
    }

    /// <summary>
    /// The Min and Max fields are only stored values; the setters here accept any string or count.
    /// </summary>
    public class GlobalDisplayPolicy
    {
        [JsonProperty("oobeObservationPeriod")]
        public string oobeObservationPeriod { get; set; }

        [JsonProperty("oobeWindowMaxDisplayCount")]
        public int oobeWindowMaxDisplayCount { get; set; }

        [JsonProperty("oobeWindowSpacing")]
        public string oobeWindowSpacing { get; set; }

        [JsonProperty("spacing")]
        public string spacing { get; set; }

        /// <summary>
        /// Reading these durations: PT6H is six hours and P12M is twelve months. The T marks time
        /// units, so PT1M is one minute while P1M would be one month.
        /// </summary>
        public static string DefaultOobeSpacing = "P6D";
        public static string DefaultSpacing = "PT1M";
        public static string DefaultOobeObservationPeriod = "P30D";
        public static int DefaultOobeWindowMaxDisplayCount = 5;
        public static string MinOobeWindowSpacing = "PT6H";
        public static string MinOobeObservationPeriod = "P1D";
        public static string MaxOobeObservationPeriod = "P12M";

        public GlobalDisplayPolicy()
        {
            this.oobeObservationPeriod = DefaultOobeObservationPeriod;
            this.oobeWindowSpacing = DefaultOobeSpacing;
            this.oobeWindowMaxDisplayCount = DefaultOobeWindowMaxDisplayCount;
            this.spacing = DefaultSpacing;
        }
    }

    /// <summary>
    /// The constructor defaults checkFrequency to one day. publicKeys is read from the JSON key
    /// contentPublicKeys, so the C# name and the wire name differ. A revokeList entry that is not a
    /// valid GUID makes deserialization throw.
    /// </summary>
    public class DigestConfig
    {
        [JsonProperty("digestUrl")]
        public string digestUrl { get; set; }
        [JsonProperty("digestUrlv2")]
        public string digestUrlv2 { get; set; }
        [JsonProperty("checkFrequency")]
        public string checkFrequency { get; set; }
        [JsonProperty("contentPublicKeys")]
        public List<string> publicKeys { get; set; }
        [JsonProperty("revokeList")]
        public List<Guid> revokeList { get; set; }
        public DigestConfig() { checkFrequency = "P1D"; }
    }
    public class AppPolicy
    {
        [JsonProperty("app_reporting")]
        public AppReporting appReporting { get; set; }
    }
    /// <summary>
    /// frequency is kept as an unparsed string, and packageTypes is null when the key is absent.
    /// </summary>
    public class AppReporting
    {
        [JsonProperty("frequency")]
        public string frequency { get; set; }
        [JsonProperty("packageTypes")]
        public List<string> packageTypes { get; set; }
    }
    /// <summary>
    /// Pairs a condition, TriggerParam, with an action, TriggerAction. Every parameter, including
    /// operator and value, is a string, so any comparison or type conversion is up to the consumer.
    /// </summary>
    public class Trigger
    {
        [JsonProperty("trigger_type")]
        public string TriggerType { get; set; }
        [JsonProperty("trigger_param")]
        public TriggerParam TriggerParam { get; set; }
        [JsonProperty("trigger_action")]
        public TriggerAction TriggerAction { get; set; }
    }
    public class TriggerParam
    {
        [JsonProperty("oobeproximity")]
        public string Oobeproximity { get; set; }
        [JsonProperty("delay")]
        public string Delay { get; set; }
        [JsonProperty("dataset_id")]
        public string DatasetId { get; set; }
        [JsonProperty("dbType")]
        public string DbType { get; set; }
        [JsonProperty("attribute")]
        public string Attribute { get; set; }
        [JsonProperty("operator")]
        public string Operator { get; set; }
        [JsonProperty("value")]
        public string Value { get; set; }
        
    }

    public class TriggerAction
    {
        [JsonProperty("cmd")]
        public string Cmd { get; set; }
        [JsonProperty("cmd_type")]
        public string CmdType { get; set; }
        [JsonProperty("cmd_param")]
        public CmdParam CmdParam { get; set; }

    }

    /// <summary>
    /// Data is a nested object rather than a string, so the command payload is serialized as JSON
    /// holding message_id.
    /// </summary>
    public class CmdParam
    {
        [JsonProperty("targetId")]
        public string TargetId { get; set; }
        [JsonProperty("targetName")]
        public string TargetName { get; set; }
        [JsonProperty("command")]
        public string Command { get; set; }
        [JsonProperty("data")]
        public Data Data { get; set; }
    }

    public class Data
    {
        [JsonProperty("message_id")]
        public string MessageId { get; set; }
    }

    /// <summary>
    /// The C# names differ from the wire names: displayName maps to Name, estimatedSize to Size,
    /// and installDate to InstalledAt. Size and install date are kept as strings.
    /// </summary>
    public class AppDetails
    {
        [JsonProperty("Name")]
        public string displayName { get; set; }
        [JsonProperty("Size")]
        public string estimatedSize { get; set; }
        [JsonProperty("Type")]
        public string applicationType { get; set; }
        [JsonProperty("Version")]
        public string displayVersion { get; set; }
        [JsonProperty("Publisher")]
        public string publisher { get; set; }
        [JsonProperty("InstalledAt")]
        public string installDate { get; set; }
    }

    /// <summary>
    /// The snapshot time is a string, not a DateTime, so it is not validated or converted when
    /// read.
    /// </summary>
    public class ApplicatinDetailsList
    {
        [JsonProperty("DateTime")]
        public string dateTime { get; set; }
        [JsonProperty("Applications")]
        public List<AppDetails> AppDetailsList { get; set; }
    }

    /// <summary>
    /// Orders records by displayName. string.Compare is case-sensitive and uses the current
    /// culture, and a null name sorts before any non-null one. For example, "Alpha" comes before
    /// "beta".
    /// </summary>
    public class AppDetailsComparer : IComparer<AppDetails>
    {
        public int Compare(AppDetails x, AppDetails y)
        {
            return string.Compare(x.displayName, y.displayName);
        }
    }

    /// <summary>
    /// headers is null when absent, and payload is sent as a raw string rather than as nested JSON.
    /// </summary>
    public class InvokeHttpData
    {
        [JsonProperty("relativeUrl")]
        public string relativeUrl { get; set; }
        [JsonProperty("httpMethod")]
        public string httpMethod { get; set; }
        [JsonProperty("headers")]
        public Dictionary<string, string> headers { get; set; }
        [JsonProperty("payload")]
        public string payload { get; set; }
    }

    /// <summary>
    /// Newtonsoft parses synctime into a DateTime. A missing key leaves DateTime.MinValue.
    /// </summary>
    public class AppSyncTime
    {
        [JsonProperty("synctime")]
        public DateTime dateTime { get; set; }
    }

    public class NotifyLCPData
    {
        [JsonProperty("notify")]
        public string notify { get; set; }
        [JsonProperty("param")]
        public string param { get; set; }
    }

    /// <summary>
    /// Request body for the Test-Applicability host command. ConfigUtility.TestApplicability fills
    /// only id and filters. targetVersion and additionalTags stay null and are left out because
    /// that caller ignores nulls.
    /// </summary>
    public class TestAplicabilityData
    {
        [JsonProperty("id")]
        public string id { get; set; }

        /// <summary>
        /// The list property is named filters, but its wire key is the singular "filter".
        /// </summary>
        [JsonProperty("filter")]
        public List<Dictionary<string, string>> filters { get; set; }

        [JsonProperty("targetVersion")]
        public string targetVersion { get; set; }

        [JsonProperty("additionalTags")]
        public Dictionary<string, string> additionalTags { get; set; }
    }

    /// <summary>
    /// isEtagNeeded is a plain bool, so it serializes as false when never set.
    /// </summary>
    public class CheckEtagNGetDigestNSaveIfValidData
    {
        [JsonProperty("fullUrl")]
        public string fullUrl { get; set; }
        [JsonProperty("format")]
        public string format { get; set; }
        [JsonProperty("geo")]
        public string geo { get; set; }
        [JsonProperty("lang")]
        public string lang { get; set; }
        [JsonProperty("isEtagNeeded")]
        public bool isEtagNeeded { get; set; }
        [JsonProperty("headers")]
        public Dictionary<string, string> headers { get; set; }
        [JsonProperty("contentPublicKeys")]
        public List<string> contentPublicKeys { get; set; }
    }

    /// <summary>
    /// The HTTP status codes are strings rather than numbers, so callers compare them as text.
    /// </summary>
    public class CheckEtagNGetDigestNSaveIfValidCommandResponse
    {
        [JsonProperty("httpResponseCode")]
        public string httpResponseCode { get; set; }
        [JsonProperty("responseBody")]
        public string responseBody { get; set; }
        [JsonProperty("httpEtagResponseCode")]
        public string httpEtagResponseCode { get; set; }
        [JsonProperty("EtagResponseBody")]
        public string EtagResponseBody { get; set; }
        [JsonProperty("etagChanged")]
        public bool etagChanged { get; set; }
        [JsonProperty("isMessageDigestSigned")]
        public bool isMessageDigestSigned { get; set; }
    }

    /// <summary>
    /// This class has only a parameterized constructor. Newtonsoft builds it by matching
    /// constructor parameter names to JSON keys ignoring case, for example warrantyUrl to
    /// WarrantyUrl.
    /// </summary>
    public class GetWarrantyInfoAndUpdateTagRegCommandRequest
    {
        [JsonProperty("id")]
        public Guid Id { get; set; }
        [JsonProperty("warrantyUrl")]
        public string WarrantyUrl { get; set; }
        [JsonProperty("eServicesApiKey")]
        public string EServicesApiKey { get; set; }
        [JsonProperty("serialNumber")]
        public string SerialNumber { get; set; }
        
        public GetWarrantyInfoAndUpdateTagRegCommandRequest(Guid id, string warrantyUrl, string eServicesApiKey, string serialNumber)
        {
            Id = id;
            WarrantyUrl = warrantyUrl;
            EServicesApiKey = eServicesApiKey;
            SerialNumber = serialNumber;
        }
    }
    public class GetWarrantyInfoAndUpdateTagRegCommandResponse
    {
        [JsonProperty("id")]
        public Guid Id { get; set; }
        [JsonProperty("httpResponseCode")]
        public string HttpResponseCode { get; set; }
        [JsonProperty("httpResponseBody")]
        public string HttpResponseBody { get; set; }
        [JsonProperty("warrantyCommandResponseCode")]
        public WarrantyCommandResponseCode WarrantyCommandResponseCode { get; set; }
        [JsonProperty("expirationDate")]
        public string ExpirationDate { get; set; }
        [JsonProperty("smartPerformanceExpirationDate")]
        public string SmartPerformanceExpirationDate { get; set; }
        [JsonProperty("smartLockExpirationDate")]
        public string SmartLockExpirationDate { get; set; }
        /// <summary>
        /// Starting at RequestFailed means a response that is never filled in, or whose JSON omits
        /// warrantyCommandResponseCode, reports failure.
        /// </summary>
        public GetWarrantyInfoAndUpdateTagRegCommandResponse()
        {
            WarrantyCommandResponseCode = WarrantyCommandResponseCode.RequestFailed;
        }
    }

    public class GetEncryptedDataCommandData
    {
        [JsonProperty("textToEncrypt")]
        public string textToEncrypt { get; set; }

        [JsonProperty("pubKey")]
        public string pubKey { get; set; }
    }

    /// <summary>
    /// Uses the same dataset_id and dataset_enable keys that ConfigUtility filters on. frequency is
    /// read from the wire key syncEP_frequency.
    /// </summary>
    public class AppInfoTelemetryDataset
    {
        [JsonProperty("dataset_id")]
        public string datasetId { get; set; }
        [JsonProperty("dataset_name")]
        public string datasetName { get; set; }
        [JsonProperty("dataset_enable")]
        public bool datasetEnable { get; set; }
        [JsonProperty("syncEP_frequency")]
        public string frequency { get; set; }
        [JsonProperty("dataset_settings")]
        public AppInfoDatasetSettings datasetSettings { get; set; }
    }
    
    public class AppInfoDatasetSettings
    {
        [JsonProperty("packageTypes")]
        public List<string> PackageTypes { get; set; }
    }
}
