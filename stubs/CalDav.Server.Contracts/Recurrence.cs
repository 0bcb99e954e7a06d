// Stand-in for CalDav.Server.Contracts: the RRULE of an event.
using System;
using CalDav.Server.Contracts.Enums;

namespace CalDav.Server.Contracts
{
    public class Recurrence
    {
        public Frequencies Frequency { get; set; }

        public int? Interval { get; set; }

        /// <summary>
        /// Week days ("MO", "TU", ...); a number before them ("2", "MO") is their ordinal (2MO), and
        /// a negative one may be repeated as a "-" on the days ("-1", "-MO" is -1MO).
        /// </summary>
        public string[] ByDay { get; set; }

        public int? ByMonth { get; set; }

        public int? ByMonthDay { get; set; }

        public int? Count { get; set; }

        public DateTime? Until { get; set; }
    }
}
