using Evritra.Udc.TelemetrySdk.datasets;
namespace CoreTelemetryPlugin.Telemetry
{
    /// <summary>
    /// Provide methods for event data logging which based on local data cache
    /// </summary>
    interface IEventDataLoggingProvider
    {
        /// <summary>
        /// Function for external caller to log an event with pre-defined ItemEvent argument
        /// </summary>
        /// <param name="itemEvent">The event data to be sent</param>
        void LogEvent(ItemEvent itemEvent);
    }
}
