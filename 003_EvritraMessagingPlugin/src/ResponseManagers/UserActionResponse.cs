/*
 * Keeps user action answers, either per message id or in one generic slot for requests without an
 * id, and turns them into a {"userAction": ...} command response. Building a response consumes the
 * answer it reports, while the GetUserAction overloads only read.
 */
using System;
using PluginUtilities;
using System.Collections.Concurrent;

namespace Evritra.MessagingPlugin.ResponseManagers
{
    public class UserActionResponse
    {
        /// <summary>
        /// Keys use the default case-sensitive comparison, unlike LcpResponse; a null messageId
        /// passed to GetUserAction or Reset makes the dictionary throw.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _responses = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// A single shared slot: each SetUserAction call without an id replaces the previous
        /// generic action.
        /// </summary>
        private string _genericResponse = "";

        public void SetUserAction(string action)
        {
            PluginHostSingleton.LogDebug($"Setting generic user action: {action}", nameof(SetUserAction));
            _genericResponse = action;
        }

        /// <summary>
        /// Returns "" for an unknown id and leaves the stored action in place.
        /// </summary>
        public string GetUserAction(string messageId)
        {
            PluginHostSingleton.LogDebug($"Getting user action for: {messageId}", nameof(GetUserAction));
            var action = _responses.TryGetValue(messageId, out string storedAction) ? storedAction : "";
            PluginHostSingleton.LogDebug($"User action for {messageId}: {action}", nameof(GetUserAction));
            return action;
        }

        public string GetUserAction()
        {
            PluginHostSingleton.LogDebug($"Getting generic user action: {_genericResponse}", nameof(GetUserAction));
            return _genericResponse;
        }

        /// <summary>
        /// Clears the generic slot afterwards, so a second call returns {"userAction": ""}.
        /// </summary>
        public string BuildCommandResponse()
        {
            // The action is written as an escaped JSON string, so a quote or a backslash in it
            // keeps the JSON whole.
            var response = "{\"userAction\": " + Newtonsoft.Json.JsonConvert.ToString(_genericResponse) + "}";
            ResetGeneric();
            return response;
        }

        /// <summary>
        /// A null or empty id routes the action to the generic slot, so a later
        /// BuildCommandResponse with no id returns it.
        /// </summary>
        public void SetUserAction(string messageId, string action)
        {
            PluginHostSingleton.LogDebug($"Setting user action for message: {messageId}. User Action: {action}", nameof(SetUserAction));
            if (string.IsNullOrEmpty(messageId))
            {
                PluginHostSingleton.LogDebug("Message id is not present. Setting generic action", nameof(SetUserAction));
                SetUserAction(action);
            }
            else
            {
                _responses[messageId] = action;
                PluginHostSingleton.LogDebug($"User action for {messageId} is {_responses[messageId]}",nameof(SetUserAction));
            }
        }

        public string BuildCommandResponse(string messageId)
        {
            if (String.IsNullOrEmpty(messageId))
            {
                return BuildCommandResponse();
            }
            // An unknown id gives an empty action instead of an error. The entry is taken out as
            // it is read, so each answer is delivered once.
            var response = "{\"userAction\": " + Newtonsoft.Json.JsonConvert.ToString(_responses.TryRemove(messageId, out string action) ? action : "") + "}";
            Reset(messageId);
            return response;
        }

        private void ResetGeneric()
        {
            PluginHostSingleton.LogDebug("Resetting generic action response", nameof(ResetGeneric));
            _genericResponse = "";
        }

        /// <summary>
        /// Removing an id that is absent does nothing.
        /// </summary>
        public void Reset(string messageId)
        {
            PluginHostSingleton.LogDebug("Resetting message action responses", nameof(Reset));
            _responses.TryRemove(messageId, out string removedResponse);
        }
    }
}
