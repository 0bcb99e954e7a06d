/*
 * Plain data shapes for calendars, with no behaviour of their own. Calendar holds the stored
 * calendar fields. CalendarSettings extends it with a calendar id and user id. CalendarModel
 * repeats those fields and adds Url and AccessType. TimeZone pairs a name with a UTC offset.
 */
using System;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Chat.Entities;
using AccessType = TORTELIO.Storage.Server.Contracts.AccessType;
namespace TORTELIO.Storage.Server.Dal.Calendars
{
    /// <summary>
    /// Base calendar type. CalendarSettings inherits every property here, so a property added to
    /// Calendar also appears on each settings object.
    /// </summary>
    public class Calendar
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string ShortName { get; set; }
        public long? ImageId { get; set; }
        public string Color { get; set; }
        public string BackColor { get; set; }
        public int CustomerId { get; set; }
        public long OwnerId { get; set; }
        public CalendarType Type { get; set; }
        /// <summary>
        /// CalendarStatus.Deleted is -1, so a deleted calendar can stay stored as a row carrying
        /// that status.
        /// </summary>
        public CalendarStatus Status { get; set; }
        public string Uid { get; set; }
        public long? TimezoneId { get; set; }
        public CalendarViewPeriod ViewPeriod { get; set; }
    }


    /// <summary>
    /// Настройки конкретного пользователя для данного календаря
    /// </summary>
    public sealed class CalendarSettings : Calendar
    {
        /// <summary>
        /// Настройка для конкретного календаря
        /// </summary>
        /// <value>The calendar identifier.</value>
        public long CalendarId { get; set; }

        /// <summary>
        /// Данному пользователю он принадлежит
        /// </summary>
        /// <value>The user identifier.</value>
        public long UserId { get; set; }

    }
    /// <summary>
    /// Holds the same fields as Calendar plus Url and AccessType, but does not inherit from it. A
    /// property added to Calendar is not present here unless it is added to this class as well.
    /// </summary>
    public sealed class CalendarModel
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string ShortName { get; set; }
        public long? ImageId { get; set; }
        public string Color { get; set; }
        public string BackColor { get; set; }
        public int CustomerId { get; set; }
        public long OwnerId { get; set; }
        public CalendarType Type { get; set; }
        public CalendarStatus Status { get; set; }
        public string Uid { get; set; }
        public string Url { get; set; }
        public CalendarViewPeriod ViewPeriod { get; set; }
        public long? TimezoneId { get; set; }
        public AccessType AccessType { get; set; } 
  
    }

    ///<summary>
    /// Using all system for generating calendar events
    /// This tables will be generated manually
    /// </summary>
    public class TimeZone
    {
        public int Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// The offset is kept as a string, not a TimeSpan or number.
        /// </summary>
        public string UtcOffset { get; set; }
    }
}
