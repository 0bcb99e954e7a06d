/*
 * Converts an incoming event request into the stored Event entity on behalf of a given user. The
 * single extension method first checks the start date. It then builds an EventDetail with a
 * computed duration, the owner, and an optional category and recurrence. Participants are sorted
 * into contact or role references and into email-based contact entries, and the detail is finally
 * wrapped in an Event dated at the start.
 */
using System;
using System.Collections.Generic;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.Events;
using TORTELIO.Storage.Server.Services.Events.Entities;

namespace TORTELIO.Storage.Server.Services.Impl.Events
{
    public static class EventHelpers
    {
        public static Event MapEvent(this EventDataModel request, long userId)
        {
            // A start date is required because both the event's Date and its duration are derived
            // from it; without one the caller gets a 400 ApiException.
            if (request.StartDate == null)
            {
                throw new ApiException(ApiStatusCode.Status400BadRequest, "StartDate can not be null");
            }

            // Duration defaults to 60 seconds when EndDate is missing; otherwise it is end minus
            // start, truncated to whole seconds, e.g. start 10:00:00 and end 11:30:30 give 5430.
            var eventDetail = new EventDetail
            {
                IsAllDay = request.IsAllDay,
                IsPrivate = request.IsPrivate,
                Address = request.Address,
                Place = request.Place,
                CalendarId = request.CalendarId,
                Description = request.Description,
                OwnerId = userId,
                DurationInSeconds = request.EndDate == null ? 60 : (long)(request.EndDate.Value - request.StartDate.Value).TotalSeconds,
                Name = request.Name,
                Type = request.Type,
                Id = request.Id,
                IsFree = request.IsFree,
                TimeZoneId = request.TimeZoneId,
                EndTimeZoneId = request.EndTimeZoneId
            };

            // A positive Id marks an existing event, so the owner comes from the request rather
            // than the calling user; ids of zero or below keep userId as owner.
            if (eventDetail.Id > 0)
            {
                eventDetail.OwnerId = request.OwnerId;
            }

            // A category is attached only for a positive id; a null or zero CategoryId leaves
            // Category unset.
            if (request.CategoryId != null && request.CategoryId > 0)
            {
                eventDetail.Category = new EventCategory
                {
                    Id = request.CategoryId.Value
                };
            }

            // Recurrence is copied field by field into a new entity; a null Recurring leaves the
            // detail without one.
            if (request.Recurring != null)
            {
                eventDetail.Recurring = new EventRecurring
                {
                    DayNumber = request.Recurring.DayNumber,
                    DayOfWeek = request.Recurring.DayOfWeek,
                    WeekNumber = request.Recurring.WeekNumber,
                    Id = request.Recurring.Id,
                    EndDate = request.Recurring.EndDate,
                    Hours = request.Recurring.Hours,
                    Interval = request.Recurring.Interval,
                    Minutes = request.Recurring.Minutes,
                    MonthNumber = request.Recurring.MonthNumber,
                    Seconds = request.Recurring.Seconds,
                    StartDate = request.Recurring.StartDate,
                    Count = request.Recurring.Count
                };
            }

            // Both lists are always created, even with no participants, so consumers see empty
            // lists rather than null.
            eventDetail.Participants = new List<EventParticipant>();
            eventDetail.ParticipantContacts = new List<ShortContact>();
            if (request.Participants != null)
            {
                foreach (var participant in request.Participants)
                {
                    // ContactId wins over RoleId; a participant with neither id adds no
                    // EventParticipant entry.
                    if (participant.ContactId != null)
                    {
                        eventDetail.Participants.Add(new EventParticipant
                        {
                            EntityId = participant.ContactId.Value,
                            EntityType = EntityTypes.Contact,
                            AccessType = participant.AccessType
                        });
                    }
                    else
                    {
                        if (participant.RoleId != null)
                        {
                            eventDetail.Participants.Add(new EventParticipant
                            {
                                EntityId = participant.RoleId.Value,
                                EntityType = EntityTypes.Role,
                                AccessType = participant.AccessType
                            });
                        }
                    }
                    
                    // Independently of the id checks, any participant with an email also yields a
                    // ShortContact, whose Name falls back to the email when absent.
                    if (!string.IsNullOrEmpty(participant.Email))
                    {
                        eventDetail.ParticipantContacts.Add(new ShortContact
                        {
                            Email = participant.Email,
                            Name = participant.Name ?? participant.Email,
                            Surname = participant.Surname,
                            FirstName = participant.FirstName,
                            MiddleName = participant.MiddleName
                        });
                    }
                }
            }

            // The event's Date is the request start date, and Status is passed through unchanged.
            return new Event
            {
                Details = eventDetail,
                Date = request.StartDate.Value,
                Status = request.Status
            };
        }
    }
}
