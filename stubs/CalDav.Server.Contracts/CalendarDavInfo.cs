// Stand-in for CalDav.Server.Contracts: a calendar as the CalDAV server lists it.
using System;

namespace CalDav.Server.Contracts
{
    public class CalendarDavInfo : ICalendarInfo
    {
        public string ID { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public DateTime LastModified { get; set; }

        public string Color { get; set; }

        public bool HasWriteAccess { get; set; }
    }
}
