/*
 * Contract for event notifications: saving in bulk, reading by hash or by status, updating status,
 * and deleting by id and entity type.
 */
using System;
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts;

namespace TORTELIO.Storage.Server.Dal.Notifications
{
    public interface IEventNotificationRepository
    {
        List<EventNotification> Save(List<EventNotification> items);

        EventNotification Get(string hash);

        void Delete(long id, EntityTypes entityTypes);

        List<EventNotification> GetNotifications(EventNotificationStatus status);

        void UpdateStatus(long id, EventNotificationStatus status);
    }
}
