// Stand-in for CalDav.Server.Contracts: the VCALENDARs of one iCalendar text.
using System.Collections.Generic;

namespace CalDav.Server.Contracts
{
    public class CalendarCollection : List<CalendarDav>
    {
    }
}
