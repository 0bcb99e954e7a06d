/*
 * Filters and pages an event query with optional start and end dates, an optional test flag, a
 * text query and calendar ids, plus an offset, an optional count and a sort order.
 */
using System;
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts;

namespace TORTELIO.Storage.Server.Api.Host.Models.Events
{
    public class GetEventRequestData
    {
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }

        public bool? IsTest { get; set; }
        
        public string Query { get; set; }
        
        public List<long> CalendarIds { get; set; }
        
        public int Offset { get; set; }
        /// <summary>
        /// Count is nullable while Offset is not, so an Offset that is not set reads as 0.
        /// </summary>
        public int? Count { get; set; }
        
        public SortMode Order { get; set; }
    }
}
