/*
 * Plain data models for the events calendar. A CalendarDataModel holds a list of days, each day
 * lists its events, and each EventDataModel carries its schedule, time zones, recurrence,
 * participants and author. The request type pairs a user with an event id and a document id. None
 * of the classes has behaviour, and nothing here validates or cross-checks the values.
 */
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Services.Events.Entities
{
    /// <summary>
    /// Pairs the acting user with an event id and a document id; the type itself checks neither id.
    /// </summary>
    public sealed class AddEventMaterialModelRequest
    {
        public Contracts.Models.User User { get; set; }

        public long EventId { get; set; }

        public long DocumentId { get; set; }
    }

    /// <summary>
    /// One calendar day and the events under it; Items is an IEnumerable, so it may be a lazy
    /// sequence rather than a filled list.
    /// </summary>
    public sealed class CalendarDateDataModel
    {
        public System.DateTime Date { get; set; }

        public IEnumerable<EventDataModel> Items { get; set; }
    }

    public sealed class CalendarDataModel
    {
        public List<CalendarDateDataModel> Days { get; set; }
    }

    public sealed class EventCategoryDataModel
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public string Color { get; set; }

        public int Order { get; set; }

        public long? IconId { get; set; }
    }

    public sealed class EventDataModel
    {
        public long Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// Both dates are nullable, and nothing here checks that EndDate is not before StartDate.
        /// </summary>
        public System.DateTime? StartDate { get; set; }

        public System.DateTime? EndDate { get; set; }

        public long CalendarId { get; set; }

        public int? CategoryId { get; set; }

        public long OwnerId { get; set; }

        public Contracts.Events.EventRecurringType Type { get; set; }

        public Contracts.Events.EventStatus Status { get; set; }

        public string Address { get; set; }

        public string Place { get; set; }

        public bool IsPrivate { get; set; }

        /// <summary>
        /// IsAllDay is a nullable bool while IsFree is a nullable int, so a reader must treat null
        /// as a separate third state for each.
        /// </summary>
        public bool? IsAllDay { get; set; }

        public int? IsFree { get; set; }

        /// <summary>
        /// Содержит ли событие вложения
        /// </summary>
        public bool HasMaterials { get; set; }

        /// <summary>
        /// Содержит ли событие пользователей
        /// </summary>
        public bool HasParticipant { get; set; }

        public int? CalendarTimeZoneId { get; set; }

        /// <summary>
        /// Three separate zone ids are kept, for the calendar, for the start (TimeZoneId) and for
        /// the end, and any of them may be null.
        /// </summary>
        public int? TimeZoneId { get; set; }

        public int? EndTimeZoneId { get; set; }

        public EventRecurringDataModel Recurring { get; set; }

        public List<Contracts.Events.EventException> Exceptions { get; set; }

        public List<ParticipantModel> Participants { get; set; }

        public ShortParticipantModel ParticipantInfo { get; set; }

        public EventAuthorModel Author { get; set; }

        public EventSaveType SaveType { get; set; }

        public string Uid { get; set; }

        public System.DateTime LastModificationDate { get; set; }

        public long? ParentId { get; set; }

        /// <summary>
        /// Parent holds the parent event object beside ParentId; they are independent properties
        /// and nothing keeps them in step.
        /// </summary>
        public EventDataModel Parent { get; set; }

        /// <summary>
        /// The offsets are non-nullable ints, so an unset offset reads as zero rather than as
        /// missing.
        /// </summary>
        public int StartTimeZoneOffset { get; set; }

        public int EndTimeZoneOffset { get; set; }

        public long? OrganizerId { get; set; }
    }

    /// <summary>
    /// Holds both a contact id and a user id, each nullable, and the name both as one Name string
    /// and split into Surname, FirstName and MiddleName.
    /// </summary>
    public sealed class ParticipantModel
    {
        public long? ContactId { get; set; }

        public long? RoleId { get; set; }

        public Contracts.AccessType AccessType { get; set; }

        public string Email { get; set; }

        public string Name { get; set; }

        public Contracts.Events.AttendingType? AttendingType { get; set; }

        public string Description { get; set; }

        public long? UserId { get; set; }

        public bool HasAvatar { get; set; }

        public string Surname { get; set; }

        public string FirstName { get; set; }

        public string MiddleName { get; set; }
    }

    public sealed class EventAuthorModel
    {
        public long? ContactId { get; set; }

        public string Name { get; set; }

        public long? UserId { get; set; }

        public string Email { get; set; }
    }

    /// <summary>
    /// Carries the same access, attendance and description fields as ParticipantModel without the
    /// identity fields, and is the type of EventDataModel.ParticipantInfo.
    /// </summary>
    public sealed class ShortParticipantModel
    {
        public Contracts.AccessType AccessType { get; set; }

        public Contracts.Events.AttendingType? AttendingType { get; set; }

        public string Description { get; set; }
    }
}
