/*
 * Funnels writes and reads of item events through one static lock, creating a new EventDataLogging
 * for each call.
 */
using System;
using System.Collections.Generic;
using Evritra.Udc.Common;   // For Evritra.Udc.Common.Date
using Evritra.Udc.TelemetrySdk;
using Evritra.Udc.TelemetrySdk.datasets;

namespace CoreTelemetryPlugin.Telemetry
{
    internal class EventDataLoggingProvider : IEventDataLoggingProvider
    {
        /// <summary>
        /// Static, so every instance, including the one each telemetry logger owns, waits on the
        /// same lock.
        /// </summary>
        private static readonly object loggingProviderLock = new object();

        public void LogEvent(ItemEvent itemEvent)
        {
            lock (loggingProviderLock)
            {
                EventDataLogging.NewEventDataLogging().LogItemEvent(ref itemEvent);
            }
        }

        /// <summary>
        /// Null dates and the default source type are forwarded unchanged to the query.
        /// </summary>
        public List<ItemEvent> GetItemEvents(


         Guid datasetId,
         Date startDate = null,
         Date stopDate = null,
         SourceType sourceType = default(SourceType))
        {
            lock (loggingProviderLock)
            {
                return EventDataLogging.NewEventDataLogging().GetItemEvents(datasetId, startDate, stopDate, sourceType);
            }
        }

    }
}
