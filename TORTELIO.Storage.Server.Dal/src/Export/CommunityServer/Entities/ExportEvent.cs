using System;

namespace TORTELIO.Storage.Server.Dal.Export.CommunityServer.Entities
{
    /// <summary>
    /// Calendar event read for export; Rrule is the iCalendar repeat rule, if any.
    /// </summary>
    public class ExportEvent
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public DateTime StartDate { get; set; }

        public DateTime EndDate { get; set; }

        public bool AllDayLong { get; set; }

        public string Rrule { get; set; }
    }
}
