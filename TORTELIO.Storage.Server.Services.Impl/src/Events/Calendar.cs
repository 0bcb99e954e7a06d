/*
 * Plain data models for calendar responses: a calendar is a list of days, each day is a date with
 * its events, and each event carries its dates, recurrence data, exceptions, participants and
 * author.
 */
using System;
using System.Collections.Generic;
using TORTELIO.Storage.Server.Dal.Events;
using TORTELIO.Storage.Server.Dal.Events.Entities;

namespace TORTELIO.Storage.Server.Services.Impl.Events
{
    /// <summary>
    /// One day in a calendar view, with Items holding the events listed under Date.
    /// </summary>
    public sealed class CalendarDateDataModel
    {
        public DateTime Date { get; set; }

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

    /// <summary>
    /// One event as returned to callers; both dates are nullable, so an event can lack a start or
    /// an end, and recurrence is carried by Type, Recurring and Exceptions.
    /// </summary>
    public sealed class EventDataModel
    {
        public long Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public DateTime? StartDate { get; set; }

        public DateTime? EndDate { get; set; }

        public long CalendarId { get; set; }

        public int? CategoryId { get; set; }

        public long OwnerId { get; set; }

        public EventRecurringType Type { get; set; }

        public EventStatus Status { get; set; }

        public string Address { get; set; }

        public string Place { get; set; }

        public bool IsPrivate { get; set; }

        public bool HasMaterials { get; set; }

        public bool HasParticipant { get; set; }

        public EventRecurringDataModel Recurring { get; set; }

        public List<EventException> Exceptions { get; set; }

        public List<ParticipantModel> Participants { get; set; }

        public ShortParticipantModel ParticipantInfo { get; set; }

        public EventAuthorModel Author { get; set; }

        public EventSaveType SaveType { get; set; }

        public string Uid { get; set; }

        public DateTime LastModificationDate { get; set; }

        /// <summary>
        /// Parent is itself an EventDataModel, so a chain of parents can be nested; ParentId can be
        /// set while Parent stays null.
        /// </summary>
        public long? ParentId { get; set; }

        public EventDataModel Parent { get; set; }
    }
}
