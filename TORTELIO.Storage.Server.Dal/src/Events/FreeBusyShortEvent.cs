using System;

namespace TORTELIO.Storage.Server.Dal.Events
{
    /// <summary>
    /// One occurrence of an event that makes its owner busy.
    /// </summary>
    public class FreeBusyShortEvent
    {
        public long Id { get; set; }

        public DateTime StartDate { get; set; }

        public DateTime EndDate { get; set; }
    }
}
