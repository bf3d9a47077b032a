namespace Evritra.MessagingPlugin.Mcafee
{
    /// <summary>
    /// Default instances hold null strings; only a successful parse fills both values.
    /// </summary>
    internal struct McafeeSegmentationData
    {
        public McafeeSegmentationData(string subscriptionType, string productType)
        {
            SubscriptionType = subscriptionType;
            ProductType = productType;
        }

        /// <summary>"Paid" or "Trial" from expirydetails@trial.</summary>
        public string SubscriptionType { get; }

        /// <summary>Canonical product name from packagedetails@package-Id.</summary>
        public string ProductType { get; }
    }
}
