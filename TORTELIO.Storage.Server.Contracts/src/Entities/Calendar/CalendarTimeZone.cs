/*
 * Describes a time zone by id, display name and TZ id name, with its UTC offset given both as text
 * and in minutes.
 */
using System;

namespace TORTELIO.Storage.Server.Contracts.Entities.Calendar
{
    public sealed class CalendarTimeZone
    {
        public int Id { get; set; }

        public String Name { get; set; }

        public String UtcOffset { get; set; }

        public int UtcOffsetMinutes { get; set; }

        public String TzIdName { get; set; }
    }
}
