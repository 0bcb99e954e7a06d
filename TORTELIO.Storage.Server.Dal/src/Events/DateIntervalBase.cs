/*
 * Abstract base that gives derived requests, such as EventDataRequest, an optional start date and
 * end date.
 */
using System;
using TORTELIO.Storage.Server.Dal.Entities;

namespace TORTELIO.Storage.Server.Dal.Events
{
    public abstract class DateIntervalBase
    {
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
    }
}
