/*
 * Contract for calendar events and their parts: details, recurrences, per-user customizations,
 * participants, attached material documents and deleted-event tracking. Events are found by
 * external id, by uid within an owner, or through an EventDataRequest. Both one-time and recurring
 * reads go through that same request type.
 */
using System;
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Events;
using TORTELIO.Storage.Server.Contracts;

namespace TORTELIO.Storage.Server.Dal.Events
{
    public interface IEventRepository
    {
        bool IsExists(string externalId);

        /// <summary>
        /// Returns a long id for a uid within one owner.
        /// </summary>
        long Get(string uid, long ownerId);

        List<Event> Get(EventDataRequest request);

        List<EventDetail> GetRecurring(EventDataRequest request);

        EventDetail Save(EventDetail data);

        /// <summary>
        /// time is optional, so deleted events can be listed with or without that value.
        /// </summary>
        List<EventDeleted> GetDeletedEvents(long calendarId, DateTime? time = null);

        void SaveParticipants(EventDetail data);

        Event Save(Event data);

        List<EventCustomization> GetCustomizations(List<long> ids, long userId);

        void DeleteCustomization(long eventId, long userId);

        void DeleteRecurring(long recurringId);

        void ClearCalendar(long calendarId);

        void Delete(long id);

        List<EventCategory> GetCategories(int userId);

        Event GetOneTime(long eventId);

        Event Get(long eventId);

        void AddMaterial(long documentId, long eventId);

        bool DeleteMaterial(long documentId, long eventId);

        void UpdateUid(long id, string uid);

        /// <summary>
        /// Sets a flag on the event that sits next to the material list that AddMaterial and
        /// DeleteMaterial change.
        /// </summary>
        void UpdateHasMaterial(long eventId, bool hasMaterial);

        List<long> GetMaterials(long eventId);

        /// <summary>
        /// Removes the given ids from one event's participants, limited to one entity type.
        /// </summary>
        void RemoveParticipants(long eventId, List<long> ids, EntityTypes entityTypes);

        List<EventParticipant> GetParticipants(long eventId);

        List<EventParticipant> GetParticipants(List<long> eventIds, long contactId);

        List<EventParticipant> GetParticipants(List<long> contactIds);

        void ChangeCalendar(long calendarId, long eventId);

        void ChangeOwner(long calendarId, long eventId, long ownerId);

        EventParticipant GetParticipant(long id);

        /// <summary>
        /// Replaces the contact id of a participant with newId.
        /// </summary>
        void UpdateParticipantContacts(long id, long newId);
    }
}
