// Stand-in for CalDav.Server.Contracts: a VTIMEZONE, the list of its STANDARD and DAYLIGHT parts.
using System;
using System.Collections.Generic;

namespace CalDav.Server.Contracts.Components
{
    public class TimeZone : List<TimeZone.Observance>
    {
        public class Observance
        {
            /// <summary>TZID of the time zone the part belongs to.</summary>
            public string ID { get; set; }

            public TimeSpan? OffsetFrom { get; set; }

            public TimeSpan? OffsetTo { get; set; }
        }
    }
}
