/*
 * Holds a calendar's field values for a delete action, as a flat copy of its properties. The
 * nullable ImageId, TimezoneId and Timestamp stay null when no value was assigned.
 */
using System;
using TORTELIO.Storage.Server.Contracts.Entities.Calendar;

namespace TORTELIO.Storage.Server.Services.Impl.UserActions
{
    public sealed class DeleteCalendarUserActionJson : UserActionJsonBase
    {
        public long Id { get; set; } = 0;

        public string Name { get; set; } = null;

        public string ShortName { get; set; } = null;

        public long? ImageId { get; set; } = null;

        public string Color { get; set; } = null;

        public string BackColor { get; set; } = null;

        /// <summary>
        /// CustomerId is an int while Id and OwnerId are longs. All three default to 0, so 0 cannot
        /// be told apart from an unset value.
        /// </summary>
        public int CustomerId { get; set; } = 0;

        public long OwnerId { get; set; } = 0;

        /// <summary>
        /// Type, Status and ViewPeriod have no initializer, so each starts at its enum's default
        /// (zero) value.
        /// </summary>
        public CalendarType Type { get; set; }

        public CalendarStatus Status { get; set; }

        public string Uid { get; set; } = null;

        public long? TimezoneId { get; set; } = null;

        public CalendarViewPeriod ViewPeriod { get; set; }

        public DateTime? Timestamp { get; set; } = null;

        public string Url { get; set; } = null;
    }
}
