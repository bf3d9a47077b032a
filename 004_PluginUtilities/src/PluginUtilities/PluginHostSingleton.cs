using Evritra.PluginUtilities;

namespace PluginUtilities
{
    /// <summary>
    /// One process-wide access to the plug-in's host, so classes deep in a plug-in can log and
    /// send without being handed the PluginHostInvokerV1. Until SetInstance is called every call
    /// does nothing and Send/SendToTarget return null, as the invoker does with a null host.
    /// </summary>
    public static class PluginHostSingleton
    {
        private static volatile PluginHostInvokerV1 _instance;

        public static void SetInstance(PluginHostInvokerV1 pluginHost)
        {
            if (pluginHost != null)
            {
                _instance = pluginHost;
            }
        }

        public static void LogMessage(int logSeverity, string msg)
        {
            _instance?.LogMessage(logSeverity, msg);
        }

        public static void LogMessage(LogSeverity logSeverity, string msg)
        {
            _instance?.LogMessage(logSeverity, msg);
        }

        /// <summary>
        /// The method name, when given, prefixes the message as "method::msg".
        /// </summary>
        public static void LogDebug(string msg, string method = "")
        {
            LogMessage(LogSeverity.Debug, WithMethod(msg, method));
        }

        public static void LogError(string msg, string method = "")
        {
            LogMessage(LogSeverity.Error, WithMethod(msg, method));
        }

        public static void LogInfo(string msg, string method = "")
        {
            LogMessage(LogSeverity.Info, WithMethod(msg, method));
        }

        public static string Send(string command, string data)
        {
            return _instance?.Send(command, data);
        }

        public static string SendToTarget(string command, string data, string targetId, string targetName)
        {
            return _instance?.SendToTarget(command, data, targetId, targetName);
        }

        private static string WithMethod(string msg, string method)
        {
            return string.IsNullOrEmpty(method) ? msg : method + "::" + msg;
        }
    }
}
