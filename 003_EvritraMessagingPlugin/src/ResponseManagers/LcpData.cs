/*
 * Holds three optional strings, a value, an action parameter and a failure reason, in get-only
 * properties set once by the constructor. Each With method builds a new instance with one property
 * replaced and the other two copied, so callers can chain them without altering the original. On
 * an exception a With method logs it and returns the current instance unchanged.
 */
using Evritra.PluginUtilities;
using PluginUtilities;
using System;

namespace Evritra.MessagingPlugin.ResponseManagers
{
    public class LcpData
    {
        public string Value { get; }
        public string ActionParam { get; }
        public string FailureReason { get; }
        
        /// <summary>
        /// Every argument defaults to null, so new LcpData() yields an instance with all three
        /// properties null.
        /// </summary>
        public LcpData(string value = null, string actionParam = null, string failureReason = null)
        {
            Value = value;
            ActionParam = actionParam;
            FailureReason = failureReason;
        }

        public LcpData WithValue(string value)
        {
            try
            {
                return new LcpData(value, ActionParam, FailureReason);
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogError("Error creating LcpData with new value: " + ex.Message, nameof(WithValue));
                return this;
            }
        }

        public LcpData WithActionParam(string actionParam)
        {
            try
            {
                return new LcpData(Value, actionParam, FailureReason);
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogError("Error creating LcpData with new action param: " + ex.Message, nameof(WithActionParam));
                return this;
            }
        }

        public LcpData WithFailureReason(string failureReason)
        {
            try
            {
                return new LcpData(Value, ActionParam, failureReason);
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogError("Error creating LcpData with new failure reason: " + ex.Message, nameof(WithFailureReason));
                return this;
            }
        }
    }
}
