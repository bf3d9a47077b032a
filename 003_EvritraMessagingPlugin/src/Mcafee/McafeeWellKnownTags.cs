/*
 * String constants for antivirus device tags under Device.Software.Av: subscription type, product
 * type and days since expiry. It also holds the recognised values for two of them, Trial or Paid
 * for the subscription and three product tiers.
 */
namespace Evritra.MessagingPlugin.Mcafee
{
    public static class McafeeWellKnownTags
    {
        public const string SubscriptionType = "Device.Software.Av.Mcafee.SubscriptionType";
        public const string ProductType = "Device.Software.Av.Mcafee.ProductType";
        public const string DaysSinceExpiry = "Device.Software.Av.Mcafee.DaysSinceExpiry";

        public const string SubscriptionTrial = "Trial";
        public const string SubscriptionPaid = "Paid";

        public const string ProductLiveSafe = "LiveSafe";
        public const string ProductPremium = "Premium";
        public const string ProductAdvanced = "Advanced";
    }
}
