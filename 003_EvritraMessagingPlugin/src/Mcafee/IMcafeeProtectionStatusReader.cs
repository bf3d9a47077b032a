/*
 * Reads antivirus protection tags from an SDK in one call. The bool return reports success and the
 * out parameter carries an SDK error message; the struct holds segmentation data with a validity
 * flag and an error, plus a days-since-expiry value kept as text.
 */
namespace Evritra.MessagingPlugin.Mcafee
{
    internal interface IMcafeeProtectionStatusReader
    {
        bool TryReadMcafeeSdkTags(out McafeeProtectionXmlTags tags, out string sdkErrorMessage);
    }

    internal struct McafeeProtectionXmlTags
    {
        public bool SegmentationValid;
        public McafeeSegmentationData Segmentation;
        public string SegmentationError;
        public string DaysSinceExpiryTagValue;
    }
}
