/*
 * Turns one event occurrence into the client model. Nearly every field comes from the shared event
 * details; only the date, the status and a fallback modification date come from the occurrence
 * itself, so occurrences of one recurring event differ only in those values.
 */
using TORTELIO.Storage.Server.Contracts.Events;
using TORTELIO.Storage.Server.Services.Events.Entities;

namespace TORTELIO.Storage.Server.Services.Impl.Mappings
{
    /// <summary>
    /// An event occurrence as the clients see it: the event id is its detail id, the start is the
    /// occurrence date and the end is the start plus the duration.
    /// </summary>
    public static class EventMappings
    {
        public static EventDataModel Map(this Event item)
        {
            // Details is read without a null check, so every Event passed in must carry its
            // details; Recurring may be null.
            var details = item.Details;
            var recurring = details.Recurring;
            return new EventDataModel
            {
                Id = details.Id,
                Name = details.Name,
                Description = details.Description,
                StartDate = item.Date,
                EndDate = item.Date.AddSeconds(details.DurationInSeconds),
                CalendarId = details.CalendarId,
                CategoryId = (int?)details.Category?.Id,
                OwnerId = details.OwnerId,
                Type = details.Type,
                Status = item.Status,
                Address = details.Address,
                Place = details.Place,
                IsPrivate = details.IsPrivate,
                IsAllDay = details.IsAllDay,
                IsFree = details.IsFree,
                HasMaterials = details.HasMaterials,
                HasParticipant = details.HasParticipant,
                CalendarTimeZoneId = details.CalendarTimeZoneId,
                TimeZoneId = details.TimeZoneId,
                EndTimeZoneId = details.EndTimeZoneId,
                Exceptions = details.Exceptions,
                Uid = details.Uid,
                LastModificationDate = details.LastModificationDate ?? item.LastModificationDate,
                ParentId = details.ParentId,
                StartTimeZoneOffset = details.StartTimeZoneOffset,
                EndTimeZoneOffset = details.EndTimeZoneOffset,
                OrganizerId = details.OrganizerId,
                Recurring = recurring == null ? null : new EventRecurringDataModel
                {
                    Id = recurring.Id,
                    StartDate = recurring.StartDate,
                    EndDate = recurring.EndDate,
                    Interval = recurring.Interval,
                    Hours = recurring.Hours,
                    Minutes = recurring.Minutes,
                    Seconds = recurring.Seconds,
                    DayNumber = recurring.DayNumber,
                    MonthNumber = recurring.MonthNumber,
                    WeekNumber = recurring.WeekNumber,
                    Count = recurring.Count,
                    DayOfWeek = recurring.DayOfWeek
                }
            };
        }
    }
}
