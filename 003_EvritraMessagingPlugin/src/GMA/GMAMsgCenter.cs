/*
 * Defines the JSON shapes of an add-notification request and sends one marketing toast through
 * RpcClient. SendNotificationToVantage fills an AddNotificationRequest with fixed initiative and
 * category values and a single body action carrying the caller's protocol string, serializes it as
 * the payload of an Add-Notification command on the NotificationCenter contract, and logs the
 * response.
 */
using Evritra.Vantage;
using Evritra.VantageService.Utilities.Contract;
using Evritra.MessagingPlugin.Mcafee;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace Evritra.MessagingPlugin.GMA
{
    using PluginUtilities = global::PluginUtilities;

    // these classes are used for sending the toast to Vantage
    public class AddNotificationRequest : Serialization<AddNotificationRequest>
    {
        /// <summary>
        /// The JsonProperty names fix the lower-case keys the receiver sees, whatever the C#
        /// property names are.
        /// </summary>
        [JsonProperty("id")]
        public Guid Id { get; set; } // message Id
        [JsonProperty("title")]
        public string Title { get; set; } // Title
        [JsonProperty("content")]
        public string Content { get; set; } // Content
        [JsonProperty("initiative")]
        public string Initiative { get; set; } // Initiative (Warranty)
        [JsonProperty("category")]
        public string Category { get; set; } // Category (Marketing)
        /// <summary>
        /// Keyed by the part of the toast an action belongs to; the sender fills only a 'body'
        /// entry.
        /// </summary>
        [JsonProperty("actions")]
        public Dictionary<string, WebAppNotificationAction> Actions { get; set; }
    }
    /// <summary>
    /// Type names the kind of action and Parameter its argument; the sender uses type 'protocol'
    /// with the caller's protocol string as the argument.
    /// </summary>
    public class WebAppNotificationAction : Serialization<WebAppNotificationAction>
    {
        [JsonProperty("type")]
        public string Type { get; set; }
        [JsonProperty("param")]
        public string Parameter { get; set; }
    }
    public class GMAMsgCenter
    {
        public static void SendNotificationToVantage(Guid messageId,string title, string content, string protocol)
        {
            PluginUtilities.PluginHostSingleton.LogDebug($"Sending toast to vantage: title {title}, content: {content}, protocol: {protocol}", nameof(SendNotificationToVantage));
            
            string vantageProductId = "8EEFA2E8-D033-4A08-A484-139C0B09371D";
            // The notification is serialized with ToJson and placed in Payload, then the whole
            // request is serialized again for MakeRequest, so the notification JSON travels nested
            // inside the request JSON.
            var request = new Request
            {
                Command = "Add-Notification",
                Contract ="NotificationCenter",
                Payload = new AddNotificationRequest
                { 
                    Id = messageId, 
                    Title = title,
                    Content= content,
                    Initiative="Warranty",
                    Category = "Marketing",
                    Actions = new Dictionary<string, WebAppNotificationAction> 
                    {
                        { "body", new WebAppNotificationAction { Type = "protocol", Parameter = protocol} } 
                    }
                }.ToJson(), 
            };
            RpcClient rpcClient = new RpcClient(vantageProductId);
            // No progress or heartbeat callbacks are supplied, and the response is only written to
            // the debug log; the method returns nothing to its caller.
            var response = rpcClient.MakeRequest(request.ToJson(), (RpcClient.ProgressCallBack)null, (RpcClient.HeartBeatCallBack)null);
            PluginUtilities.PluginHostSingleton.LogDebug($"Response from MakeRequest: {response}", nameof(SendNotificationToVantage));
        }
    }
}
