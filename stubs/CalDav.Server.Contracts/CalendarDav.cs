// Stand-in for CalDav.Server.Contracts: a VCALENDAR with its events and time zones.
using System.Collections.Generic;
using System.Linq;
using CalDav.Server.Contracts.Components;
using TimeZone = CalDav.Server.Contracts.Components.TimeZone;

namespace CalDav.Server.Contracts
{
    public class CalendarDav
    {
        private readonly List<ICalendarObject> _items = new List<ICalendarObject>();

        public IEnumerable<EventDav> Events => _items.OfType<EventDav>();

        public List<TimeZone> TimeZones { get; } = new List<TimeZone>();

        public void AddItem(ICalendarObject item)
        {
            _items.Add(item);
        }
    }
}
