/*
 * Collects, per message id, the reply that is later reported to the host on the "Notify-LCP"
 * channel, and sends that report. SetValue, SetActionParam and SetFailureReason merge one field at
 * a time into a shared ConcurrentDictionary entry; SetAllValue overwrites the value of every
 * pending entry, and GetFailureReason reads an entry without consuming it. The two-argument
 * NotifyLCP removes the collected entry and, when MQTT notification is enabled, serializes it into
 * a "deviceactionstate" message; the five-argument overload removes any entry too but sends the
 * values passed to it. NotifyLcpOnMessageInapplicability uses that overload to report an error
 * when a message's conditions fail. The setters must run before the two-argument NotifyLCP, or it
 * finds nothing to send.
 */
using System;
using System.Globalization;
using System.Collections.Concurrent;
using Newtonsoft.Json;
using PluginUtilities;
using Evritra.MessagingPlugin.DigestHandler;
using Evritra.MessagingPlugin.Applicability;

namespace Evritra.MessagingPlugin.ResponseManagers
{
    /// <summary>
    /// Every public and internal method catches its own exceptions and logs them, so callers never
    /// see a failure from this class.
    /// </summary>
    public class LcpResponse
    {
        /// <summary>
        /// Keys compare without case, so "MSG-1" and "msg-1" share one entry. The dictionary allows
        /// the setters and notifications to run from different threads.
        /// </summary>
        private readonly ConcurrentDictionary<string, LcpData> _responses = new ConcurrentDictionary<string, LcpData>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Sends the reply gathered through the setters. The entry is removed even when MQTT
        /// notification is disabled, so a second call for the same id logs "No response found" and
        /// sends nothing.
        /// </summary>
        public void NotifyLCP(string msgId, bool isNotifyToMqttEnabled)
        {
            try
            {
                if (string.IsNullOrEmpty(msgId))
                {
                    PluginHostSingleton.LogError("NotifyLCP called with null or empty message ID", nameof(NotifyLCP));
                    return;
                }

                // TryRemove both reads and consumes the entry atomically, so two concurrent calls
                // for one id can only send it once.
                if (!_responses.TryRemove(msgId, out var reply))
                {
                    PluginHostSingleton.LogError($"No response found for message ID: {msgId}", nameof(NotifyLCP));
                    return;
                }

                PluginHostSingleton.LogDebug($"notifyWithMqtt is {isNotifyToMqttEnabled} for {msgId}", nameof(NotifyLCP));

                if (isNotifyToMqttEnabled)
                {
                    try
                    {
                        PluginHostSingleton.LogDebug($"notifyWithMqtt is enabled for {msgId}", nameof(NotifyLCP));
                        NotifyLCPData notifyLCPData = new NotifyLCPData();

                        notifyLCPData.notify = "deviceactionstate";

                        DateTime now = DateTime.Now;
                        string timestamp;
                        try
                        {
                            // DateTime.Now has local kind, so the K specifier appends the local
                            // UTC offset, giving a timestamp that ends in something like "+02:00".
                            // The fallback format omits that offset.
                            timestamp = now.ToString("yyyy-MM-ddTHH:mm:ss%K", CultureInfo.InvariantCulture);
                        }
                        catch (Exception ex)
                        {
                            PluginHostSingleton.LogError($"Error formatting timestamp for {msgId}: {ex.Message}", nameof(NotifyLCP));
                            timestamp = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
                        }

                        try
                        {
                            // Null fields become empty strings, so a reply with only a failure
                            // reason still produces all four keys.
                            var paramData = new
                            {
                                action_cmd = "showmessage",
                                value = reply.Value ?? "",
                                action_param = reply.ActionParam ?? "",
                                failure_reason = reply.FailureReason ?? "",
                                at = timestamp
                            };
                            // param holds JSON as a string, so when the outer object is serialized
                            // below it is embedded as an escaped string, not as a nested object.
                            notifyLCPData.param = JsonConvert.SerializeObject(paramData);
                        }
                        catch (JsonException ex)
                        {
                            PluginHostSingleton.LogError($"Error serializing parameter data for {msgId}: {ex.Message}", nameof(NotifyLCP));
                            // A hand-written payload with value "error" keeps the message shape
                            // when serialization fails; the timestamp is inserted unescaped.
                            notifyLCPData.param = $"{{\"action_cmd\": \"showmessage\", \"value\": \"error\", \"action_param\": \"\", \"failure_reason\": \"serialization_error\", \"at\": \"{timestamp}\"}}";
                        }

                        try
                        {
                            PluginHostSingleton.LogDebug($"Notifying LCP: Command: {notifyLCPData.notify}, Data: {notifyLCPData.param}", nameof(NotifyLCP));
                            // Send runs inside its own try, so a failure here is logged and the
                            // entry, already removed, is not restored.
                            PluginHostSingleton.Send("Notify-LCP", JsonConvert.SerializeObject(notifyLCPData));
                        }
                        catch (JsonException ex)
                        {
                            PluginHostSingleton.LogError($"Error serializing NotifyLCPData for {msgId}: {ex.Message}", nameof(NotifyLCP));
                            // If the outer object cannot be serialized, a fixed payload with a
                            // serialization_failed marker is sent instead, so the host still
                            // receives a deviceactionstate notification.
                            PluginHostSingleton.Send("Notify-LCP", "{\"notify\": \"deviceactionstate\", \"param\": \"{\\\"error\\\": \\\"serialization_failed\\\"}\"}");
                        }
                        catch (Exception ex)
                        {
                            PluginHostSingleton.LogError($"Error sending notification for {msgId}: {ex.Message}", nameof(NotifyLCP));
                        }
                    }
                    catch (Exception ex)
                    {
                        PluginHostSingleton.LogError($"Error processing MQTT notification for {msgId}: {ex.Message}", nameof(NotifyLCP));
                    }
                }
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogError($"Unexpected error in NotifyLCP for {msgId}: {ex.Message}", nameof(NotifyLCP));
            }
        }
        /// <summary>
        /// Reports that a message did not qualify for display. evaluationResult is read before the
        /// try, so it must be non-null.
        /// </summary>
        internal void NotifyLcpOnMessageInapplicability(Message message, MessageEvaluationResult evaluationResult)
        {
            if (message == null)
            {
                PluginHostSingleton.LogError("NotifyLcpOnMessageInapplicability called with null message!",nameof(NotifyLcpOnMessageInapplicability));
                return;
            }

            string messageId = message.Id.ToString();

            PluginHostSingleton.LogDebug($"Message is not applicable, Notifying LCP",nameof(NotifyLcpOnMessageInapplicability));

            // An empty or null FailureReason is replaced with "conditions not met", so the host
            // always receives a reason.
            string conditionsFailedReason = string.IsNullOrEmpty(evaluationResult.FailureReason) ? "conditions not met" : evaluationResult.FailureReason;
            try
            {
                // The named arguments select the five-argument overload. A missing visual variant
                // turns MQTT notification off, and in that case nothing is sent but any stored
                // entry is still removed.
                NotifyLCP(
                    msgId: messageId,
                    value: "error", // conditions not met
                    actionParam: "", // no action parameter for errors
                    failureReason: conditionsFailedReason,
                    isNotifyToMqttEnabled: message.GetVisualVariant()?.NotifyWithMqtt ?? false
                );
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogError($"Exception in LCP notification for message {messageId}: {ex.Message}", nameof(NotifyLcpOnMessageInapplicability));
            }

            PluginHostSingleton.LogDebug($"Setting error user action for {messageId}", nameof(NotifyLcpOnMessageInapplicability));
        }
        /// <summary>
        /// Unlike the two-argument overload, a missing entry is only logged and does not stop the
        /// send, since the payload is built from the arguments. Any entry that does exist is
        /// discarded rather than merged.
        /// </summary>
        public void NotifyLCP(string msgId, string value, string actionParam, string failureReason, bool isNotifyToMqttEnabled)
        {
            try
            {
                if (string.IsNullOrEmpty(msgId))
                {
                    PluginHostSingleton.LogError("NotifyLCP called with null or empty message ID", nameof(NotifyLCP));
                    return;
                }

                // The removed entry is not used further; the removal only clears pending data for
                // this id.
                if (!_responses.TryRemove(msgId, out var reply))
                {
                    PluginHostSingleton.LogError($"No response found for message ID: {msgId}", nameof(NotifyLCP));
                }

                PluginHostSingleton.LogDebug($"notifyWithMqtt is {isNotifyToMqttEnabled} for {msgId}", nameof(NotifyLCP));

                if (isNotifyToMqttEnabled)
                {
                    try
                    {
                        PluginHostSingleton.LogDebug($"notifyWithMqtt is enabled for {msgId}", nameof(NotifyLCP));
                        NotifyLCPData notifyLCPData = new NotifyLCPData();

                        notifyLCPData.notify = "deviceactionstate";
                        DateTime now = DateTime.Now;
                        string timestamp;
                        try
                        {
                            timestamp = now.ToString("yyyy-MM-ddTHH:mm:ss%K", CultureInfo.InvariantCulture);
                        }
                        catch (Exception ex)
                        {
                            PluginHostSingleton.LogError($"Error formatting timestamp for {msgId}: {ex.Message}", nameof(NotifyLCP));
                            timestamp = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
                        }

                        try
                        {
                            var paramData = new
                            {
                                action_cmd = "showmessage",
                                value = value ?? "",
                                action_param = actionParam ?? "",
                                failure_reason = failureReason ?? "",
                                at = timestamp
                            };
                            // Same payload shape as the two-argument overload, but filled from the
                            // arguments, with nulls turned into empty strings.
                            notifyLCPData.param = JsonConvert.SerializeObject(paramData);
                        }
                        catch (JsonException ex)
                        {
                            PluginHostSingleton.LogError($"Error serializing parameter data for {msgId}: {ex.Message}", nameof(NotifyLCP));
                            notifyLCPData.param = $"{{\"action_cmd\": \"showmessage\", \"value\": \"error\", \"action_param\": \"\", \"failure_reason\": \"serialization_error\", \"at\": \"{timestamp}\"}}";
                        }

                        try
                        {
                            PluginHostSingleton.LogDebug($"Notifying LCP: Command: {notifyLCPData.notify}, Data: {notifyLCPData.param}", nameof(NotifyLCP));
                            PluginHostSingleton.Send("Notify-LCP", JsonConvert.SerializeObject(notifyLCPData));
                        }
                        catch (JsonException ex)
                        {
                            PluginHostSingleton.LogError($"Error serializing NotifyLCPData for {msgId}: {ex.Message}", nameof(NotifyLCP));
                            PluginHostSingleton.Send("Notify-LCP", "{\"notify\": \"deviceactionstate\", \"param\": \"{\\\"error\\\": \\\"serialization_failed\\\"}\"}");
                        }
                        catch (Exception ex)
                        {
                            PluginHostSingleton.LogError($"Error sending notification for {msgId}: {ex.Message}", nameof(NotifyLCP));
                        }
                    }
                    catch (Exception ex)
                    {
                        PluginHostSingleton.LogError($"Error processing MQTT notification for {msgId}: {ex.Message}", nameof(NotifyLCP));
                    }
                }
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogError($"Unexpected error in NotifyLCP for {msgId}: {ex.Message}", nameof(NotifyLCP));
            }
        }

        /// <summary>
        /// Stores the request id as the action parameter, keeping any value or failure reason
        /// already set for this message. The first call for an id creates an entry with only this
        /// field.
        /// </summary>
        internal void SetActionParam(string msgId, string requestId)
        {
            try
            {
                if (string.IsNullOrEmpty(msgId))
                {
                    PluginHostSingleton.LogError("SetActionParam called with null or empty message ID", nameof(SetActionParam));
                    return;
                }

                // The update delegate can run more than once under contention, which is harmless
                // because it only builds a new LcpData from the existing one.
                _responses.AddOrUpdate(msgId,
                    new LcpData(null, requestId, null),
                    (key, existing) => existing.WithActionParam(requestId));
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogError($"Error setting action param for {msgId}: {ex.Message}", nameof(SetActionParam));
            }
        }

        /// <summary>
        /// Sets the reply value for one message and keeps its other fields, creating the entry if
        /// it is absent.
        /// </summary>
        internal void SetValue(string msgId, string value)
        {
            try
            {
                if (string.IsNullOrEmpty(msgId))
                {
                    PluginHostSingleton.LogError("SetValue called with null or empty message ID", nameof(SetValue));
                    return;
                }

                _responses.AddOrUpdate(msgId,
                    new LcpData(value, null, null),
                    (key, existing) => existing.WithValue(value));
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogError($"Error setting value for {msgId}: {ex.Message}", nameof(SetValue));
            }
        }

        /// <summary>
        /// Sets the failure reason for one message and keeps its other fields, creating the entry
        /// if it is absent.
        /// </summary>
        internal void SetFailureReason(string msgId, string value)
        {
            try
            {
                if (string.IsNullOrEmpty(msgId))
                {
                    PluginHostSingleton.LogError("SetFailureReason called with null or empty message ID", nameof(SetFailureReason));
                    return;
                }

                _responses.AddOrUpdate(msgId,
                    new LcpData(null, null, value),
                    (key, existing) => existing.WithFailureReason(value));
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogError($"Error setting failure reason for {msgId}: {ex.Message}", nameof(SetFailureReason));
            }
        }

        /// <summary>
        /// Reads without removing, so the reason is still there for a later NotifyLCP. An empty id,
        /// an unknown id and a null reason all give "".
        /// </summary>
        internal string GetFailureReason(string msgId)
        {
            try
            {
                if (string.IsNullOrEmpty(msgId))
                {
                    PluginHostSingleton.LogError("GetFailureReason called with null or empty message ID", nameof(GetFailureReason));
                    return "";
                }

                if (!_responses.TryGetValue(msgId, out LcpData value))
                {
                    return "";
                }

                return value?.FailureReason ?? "";
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogError($"Error getting failure reason for {msgId}: {ex.Message}", nameof(GetFailureReason));
                return "";
            }
        }

        /// <summary>
        /// Overwrites the value of every pending entry, for example to give all outstanding
        /// messages one common result, while keeping their action params and failure reasons.
        /// </summary>
        internal void SetAllValue(string value)
        {
            try
            {
                // ToArray takes a snapshot, so entries added after this point are not touched.
                var entries = _responses.ToArray();
                if (entries == null)
                {
                    PluginHostSingleton.LogDebug("No entries found to update in SetAllValue", nameof(SetAllValue));
                    return;
                }

                int updatedCount = 0;
                int failedCount = 0;

                foreach (var entry in entries)
                {
                    try
                    {
                        // TryUpdate replaces the entry only if it still equals the snapshot value.
                        // An entry removed by NotifyLCP, or changed by a setter in between, counts
                        // as failed and is not retried.
                        if (_responses.TryUpdate(entry.Key, entry.Value.WithValue(value), entry.Value))
                        {
                            updatedCount++;
                        }
                        else
                        {
                            failedCount++;
                        }
                    }
                    catch (Exception ex)
                    {
                        PluginHostSingleton.LogError($"Error updating entry {entry.Key} in SetAllValue: {ex.Message}", nameof(SetAllValue));
                        failedCount++;
                    }
                }

                // For example, with three pending entries, one of which is notified while the loop
                // runs, this logs "2 updated, 1 failed".
                PluginHostSingleton.LogDebug($"SetAllValue completed: {updatedCount} updated, {failedCount} failed", nameof(SetAllValue));
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogError($"Error in SetAllValue: {ex.Message}", nameof(SetAllValue));
            }
        }
    }
}
