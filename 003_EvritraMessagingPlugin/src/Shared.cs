/*
 * Plain data holders: a refresh time paired with a processed flag, a pending request that carries
 * a completion source for its string reply, and an internal on-demand request whose text form
 * prints all five of its fields.
 */
using System;
using System.Threading.Tasks;

namespace Evritra.MessagingPlugin
{
    public class OTATriggerManager
    {
        public DateTime RefreshTime { get; set; }
        public bool Processed { set; get; }

        public OTATriggerManager(DateTime refreshTime, bool processed)
        {
            this.RefreshTime = refreshTime;
            this.Processed = processed;
        }
    }

    public class PendingShowMessageRequest
    {
        public string Command { get; set; }
        public string Data { get; set; }
        public DateTime RequestTime { get; set; }
        public TaskCompletionSource<string> ResponseTask { get; set; }

        public PendingShowMessageRequest(string command, string data)
        {
            Command = command;
            Data = data;
            // Stamped with the local clock at construction.
            RequestTime = DateTime.Now;
            // Each request gets its own completion source, and awaiting ResponseTask.Task waits
            // until something completes it with a string.
            ResponseTask = new TaskCompletionSource<string>();
        }
    }

    class OnDemandShowMessageRequest
    {
        /// <summary>
        /// String properties start empty rather than null until assigned.
        /// </summary>
        internal string PluginId { get; set; } = string.Empty;
        internal bool IsMqttNotification { get; set; }
        internal string MessageId { get; set; } = string.Empty;
        internal bool IsAsyncRequest { get; set; }
        internal string RawPayload { get; set; } = string.Empty;

        public override string ToString()
        {
            // RawPayload is printed whole, so this text grows with the payload.
            return string.Format("PluginId: {0}, IsMqttNotification: {1}, MessageId:{2}, IsAsyncRequest:{3}, RawPayload:{4}", PluginId, IsMqttNotification, MessageId, IsAsyncRequest, RawPayload);
        }
    }
}
