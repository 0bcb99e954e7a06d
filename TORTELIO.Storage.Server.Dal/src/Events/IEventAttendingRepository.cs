/*
 * Contract for event attendance records. Saving takes an optional session context. Reads cover a
 * list of events, optionally limited to one contact, and deletes go by event, contact or user.
 */
using System;
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Events;

namespace TORTELIO.Storage.Server.Dal.Events
{
    public interface IEventAttendingRepository
    {
        EventAttending Save(EventAttending data, ISessionContext sessionContext = null);

        List<EventAttending> GetByEvents(List<long> ids, long? contactId);

        void DeleteByEvent(long eventId);

        void Delete(long id, long contactId);

        void DeleteByEventAndUser(long eventId, long userId);
    }
}
