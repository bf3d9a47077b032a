/*
 * Wraps a host that arrives as a plain object and calls its Send, SendToTarget and LogMessage
 * methods through reflection, so there is no compile-time binding to the host type. The
 * constructor looks up each method by name once. Each wrapper method then builds the argument
 * array and invokes the cached MethodInfo.
 */
using System.Reflection;
using Evritra.Udc.ClientBroker.Dotnet;

namespace Evritra.PluginUtilities
{
    public class PluginHostInvokerV1
    {
        private readonly object _pluginHost;
        private readonly MethodInfo _sendMethod;
        private readonly MethodInfo _logMessageMethod;
        private readonly MethodInfo _sendToTargetMethod;
        /// <summary>
        /// A null host, or a host without a given method, leaves that MethodInfo null. The matching
        /// call then does nothing, and the Send methods return null.
        /// </summary>
        public PluginHostInvokerV1(object pluginHost)
        {
            _pluginHost = pluginHost;
            var hostType = _pluginHost?.GetType();
            _sendMethod = hostType?.GetMethod("Send");
            _sendToTargetMethod = hostType?.GetMethod("SendToTarget");
            _logMessageMethod = hostType?.GetMethod("LogMessage");
        }
        public void LogMessage(int logSeverity, string msg)
        {
            object[] param = { logSeverity, msg};
            _logMessageMethod?.Invoke(_pluginHost, param);
        }

        public void LogMessage(LogSeverity logSeverity, string msg)
        {
            LogMessage((int)logSeverity, msg);
        }

        public string Send(string command, string data)
        {
            var param = new[] { command, data };
            // The "as string" cast also turns a non-string return value into null.
            return _sendMethod?.Invoke(_pluginHost, param) as string;
        }

        public string SendToTarget(string command, string data, string targetId, string targetName)
        {
            var param = new[] { command, data, targetId, targetName };
            return _sendToTargetMethod?.Invoke(_pluginHost, param) as string;
        }

    }
}
