/*
 * Shared definition of an event: calendar, owner, recurrence type and rule, place, time zones,
 * participants and exceptions. Validate runs the recurrence checks first, then requires a positive
 * CalendarId and a non-empty Name, and returns the first failure as (false, message) or else
 * (true, empty). Clone builds a new detail from most scalar fields, a new participant list and the
 * recurrence's own Clone.
 */
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TORTELIO.Storage.Server.Contracts.Events
{
    public sealed class EventDetail
    {
        public long Id { get; set; }

        public int? CalendarTimeZoneId { get; set; }

        public long? ParentId { get; set; }

        public long OwnerId { get; set; }

        public long CalendarId { get; set; }

        public EventRecurringType Type { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public long DurationInSeconds { get; set; }

        public string Address { get; set; }

        public string Place { get; set; }

        public long? GeoId { get; set; }

        public int? IsFree { get; set; }

        public bool IsPrivate { get; set; }

        public bool? IsAllDay { get; set; }

        public bool HasMaterials { get; set; }

        public string ExternalId { get; set; }

        public EventRecurring Recurring { get; set; }

        public EventCategory Category { get; set; }

        public List<EventParticipant> Participants { get; set; }

        public List<ShortContact> ParticipantContacts { get; set; }

        public List<EventException> Exceptions { get; set; }

        /// <summary>
        /// Set on its own; nothing here derives it from Participants.
        /// </summary>
        public bool HasParticipant { get; set; }

        public string Uid { get; set; }

        public DateTime? LastModificationDate { get; set; }

        public DateTime? Timestamp { get; set; }

        public long? CurrentUserId { get; set; }

        public int? TimeZoneId { get; set; }

        /// <summary>
        ///     Конечный часовой пояс для события
        /// </summary>
        public int? EndTimeZoneId { get; set; }

        public bool HasSummerOffser { get; set; }

        public bool EndHasSummerOffser { get; set; }

        public int StartTimeZoneOffset { get; set; }

        public int EndTimeZoneOffset { get; set; }

        public int Sequence { get; set; }

        public long? OrganizerId { get; set; }

        public short? SourceType { get; set; }

        /// <summary>
        /// Example: Type EachWeek with a Recurring lacking DayOfWeek and CalendarId 0 returns
        /// "DayOfWeek is empty"; the CalendarId error appears only once the recurrence passes.
        /// </summary>
        public Tuple<bool, string> Validate()
        {
            var recurringValidate = RecurringValidate();

            if (!recurringValidate.Item1)
            {
                return recurringValidate;
            }
            else if (CalendarId < 1)
            {
                return Tuple.Create(false, "CalendarId can not be empty");
            }
            else if (string.IsNullOrEmpty(Name))
            {
                return Tuple.Create(false, "Name can not be empty");
            }

            return Tuple.Create(true, "");
        }

        /// <summary>
        /// A null Recurring skips every rule, so a recurring Type with no rule still passes. Each
        /// case checks only the fields its type needs, in a fixed order.
        /// </summary>
        private Tuple<bool, string> RecurringValidate()
        {
            if (Recurring != null)
            {
                switch (Type)
                {
                    case EventRecurringType.EachMonth:
                        if (Recurring.DayNumber == null)
                        {
                            return Tuple.Create(false, "DayNumber is empty");
                        }
                        break;
                    case EventRecurringType.EachWeek:
                        if (Recurring.DayOfWeek == null)
                        {
                            return Tuple.Create(false, "DayOfWeek is empty");
                        }
                        break;
                    case EventRecurringType.EachYear:
                        if (Recurring.DayNumber == null)
                        {
                            return Tuple.Create(false, "DayNumber is empty");
                        }
                        else if (Recurring.MonthNumber == null)
                        {
                            return Tuple.Create(false, "MonthNumber is empty");
                        }
                        else if (Recurring.MonthNumber < 1 || Recurring.MonthNumber > 12)
                        {
                            return Tuple.Create(false, $"MonthNumber can not be {Recurring.MonthNumber}");
                        }
                        break;
                    // OneTime and any other type have no rule fields to check, so they pass even
                    // with a Recurring set.
                    default:
                        return Tuple.Create(true, string.Empty);
                }
            }

            return Tuple.Create(true, "");
        }

        /// <summary>
        /// Leaves Id, Uid, Exceptions, ParticipantContacts, Sequence, OrganizerId, SourceType,
        /// HasSummerOffser, EndHasSummerOffser, LastModificationDate and Timestamp at their
        /// defaults. Category is the same object as in the source, Participants is a new list over
        /// the same participant objects, and Recurring goes through its own Clone.
        /// </summary>
        public EventDetail Clone()
        {
            var result = new EventDetail
            {
                Address = this.Address,
                CalendarId = this.CalendarId,
                Category = this.Category,
                Description = this.Description,
                DurationInSeconds = this.DurationInSeconds,
                ExternalId = this.ExternalId,
                GeoId = this.GeoId,
                HasMaterials = this.HasMaterials,
                IsPrivate = this.IsPrivate,
                Name = this.Name,

                IsFree = this.IsFree,

                OwnerId = this.OwnerId,
                Place = this.Place,
                Participants = this.Participants?.ToList(),
                Recurring = this.Recurring?.Clone(),
                Type = this.Type,
                IsAllDay = this.IsAllDay,
                HasParticipant = this.HasParticipant,
                TimeZoneId = this.TimeZoneId,
                CalendarTimeZoneId = this.CalendarTimeZoneId,
                EndTimeZoneId = this.EndTimeZoneId,
                EndTimeZoneOffset = this.EndTimeZoneOffset,
                StartTimeZoneOffset = this.StartTimeZoneOffset,
                CurrentUserId = this.CurrentUserId,
                ParentId = this.ParentId
            };

            return result;
        }
    }
}
