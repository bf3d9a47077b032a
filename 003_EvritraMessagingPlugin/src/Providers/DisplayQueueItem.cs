namespace Evritra.MessagingPlugin.Providers
{
    /// <summary>
    /// One row of the DisplayQueue table (MessageDataProvider): a message waiting to be shown.
    /// </summary>
    public class DisplayQueueItem
    {
        public string MessageId { get; set; }
        public int Priority { get; set; }
        public string Category { get; set; }
        public int Score { get; set; }
        public int DelayedByPolicyLogged { get; set; }
        /// <summary>
        /// UTC time as ISO 8601 text ("yyyy-MM-ddTHH:mm:ss.fffZ"), null when not yet set.
        /// </summary>
        public string AddedToQueueTime { get; set; }
    }
}
