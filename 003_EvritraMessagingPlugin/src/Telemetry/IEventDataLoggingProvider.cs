/*
 * Logs telemetry item events and reads them back by dataset id; omitted filters default to null
 * start and stop dates and the default source type.
 */
using System;
using System.Collections.Generic;
using Evritra.Udc.Common;
using Evritra.Udc.TelemetrySdk;
using Evritra.Udc.TelemetrySdk.datasets;

namespace Evritra.MessagingPlugin.Telemetry
{
    public interface IEventDataLoggingProvider
    {
        void LogEvent(ItemEvent itemEvent);

        List<ItemEvent> GetItemEvents(Guid datasetId, Date startDate = null, Date stopDate = null,
            SourceType sourceType = default);
    }
}
