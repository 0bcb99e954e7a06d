// Stand-in for CalDav.Server.Contracts: the filter of a CalDAV calendar-query REPORT.
using System;

namespace CalDav.Server.Contracts
{
    public class FilterDav
    {
        public CompFilter[] Filters { get; set; }

        public class CompFilter
        {
            public TimeRange TimeRange { get; set; }

            public CompFilter[] Filters { get; set; }
        }

        public class TimeRange
        {
            public DateTime? Start { get; set; }

            public DateTime? End { get; set; }
        }
    }
}
