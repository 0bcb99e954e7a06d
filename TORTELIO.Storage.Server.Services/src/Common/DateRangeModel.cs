/*
 * Date interval whose start and end may each be absent.
 */
using System;

namespace TORTELIO.Storage.Server.Services.Common
{
    public sealed class DateRangeModel
    {
        public DateTime? From { get; set; }
        public DateTime? To { get; set; }
    }
}
