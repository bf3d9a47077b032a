/*
 * Passes event writes and dataset reads to the object returned by
 * EventDataLogging.NewEventDataLogging() on each call. One static lock is shared by all instances,
 * so no two calls through this class run at once.
 */
using Evritra.Udc.Common;
using Evritra.Udc.TelemetrySdk;
using Evritra.Udc.TelemetrySdk.datasets;
using System;
using System.Collections.Generic;


namespace Evritra.MessagingPlugin.Telemetry
{
    public class EventDataLoggingProvider : IEventDataLoggingProvider
    {
        private static readonly object loggingProviderLock = new object();

        public virtual void LogEvent(ItemEvent itemEvent)
        {
            lock (loggingProviderLock)
            {
                EventDataLogging.NewEventDataLogging().LogItemEvent(ref itemEvent);
            }
        }

        /// <summary>
        /// Null dates and the default SourceType are passed on unchanged, and any filtering they
        /// cause happens inside EventDataLogging.
        /// </summary>
        public List<ItemEvent> GetItemEvents(Guid datasetId, Date startDate = null, Date stopDate = null,
           SourceType sourceType = default(SourceType))
        {
            lock (loggingProviderLock)
            {
                return EventDataLogging.NewEventDataLogging().GetItemEvents(datasetId, startDate, stopDate, sourceType);
            }
                
        }
    }
}
