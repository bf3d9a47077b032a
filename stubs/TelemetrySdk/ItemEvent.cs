// Stand-in for the maker's telemetry SDK (Evritra.Udc.TelemetrySdk.datasets.ItemEvent): one
// telemetry event of a dataset, as the plug-ins fill it in and read it back.
using System;
using System.Collections.Generic;

namespace Evritra.Udc.TelemetrySdk.datasets
{
    public class ItemEvent
    {
        public Guid DatasetId { get; set; }
        public string DatasetName { get; set; }
        public string DatasetContextId { get; set; }
        public string SourceComponent { get; set; }
        public string SchemaVer { get; set; }
        public Guid Source { get; set; }
        public string DeviceContextId { get; set; }
        public Guid ItemId { get; set; }
        public string ItemName { get; set; }
        public string ItemContextId { get; set; }
        public DateTime ItemTime { get; set; }
        public Dictionary<string, object> ItemData { get; set; }
    }
}
