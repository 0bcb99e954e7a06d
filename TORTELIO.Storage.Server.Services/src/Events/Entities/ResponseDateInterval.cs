/*
 * Groups a start date with an optional end date and time difference, an interval count, two flags,
 * a list of events and exception details, with no behaviour.
 */
namespace TORTELIO.Storage.Server.Services.Events.Entities
{
    public sealed class ResponseDateInterval
    {
        public System.DateTime StartDate { get; set; }

        public System.DateTime? EndDate { get; set; }

        public System.TimeSpan? Diff { get; set; }

        public int IntervalCount { get; set; }

        public bool AddException { get; set; }

        public bool HasEndDate { get; set; }

        public System.Collections.Generic.List<Contracts.Events.Event> Events { get; set; }

        public Contracts.Events.EventDetail ExceptionDetails { get; set; }
    }
}
