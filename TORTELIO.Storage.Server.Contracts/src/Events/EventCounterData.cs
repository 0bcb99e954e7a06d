/*
 * Holds an optional start time and an optional end time.
 */
#nullable enable
using System;
namespace TORTELIO.Storage.Server.Contracts.Events
{
    public class EventCounterData
    {
        public DateTime? StartTime { get; set; }
        public DateTime? EndTime { get; set; }
    }
}
