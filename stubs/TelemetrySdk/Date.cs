// Stand-in for the maker's telemetry SDK (Evritra.Udc.Common.Date): a point in time that bounds
// an event query.
using System;

namespace Evritra.Udc.Common
{
    public class Date
    {
        internal DateTime Utc { get; }

        public Date(DateTime dateTime)
        {
            Utc = dateTime.ToUniversalTime();
        }
    }
}
