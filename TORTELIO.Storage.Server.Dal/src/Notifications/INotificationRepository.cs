/*
 * Contract for user notifications: bulk saving, linking them to users, paged reads, unread reads
 * since a date, and scheduled reads.
 */
using System;
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Notifications.Entities;

namespace TORTELIO.Storage.Server.Dal.Notifications
{
    public interface INotificationRepository
    {
        List<NotificationInfo> Save(List<NotificationInfo> items);

        void Link(List<NotificationInfo> items, List<long> userIds);

        List<NotificationInfo> Get(User user, int offset, int count);

        /// <summary>
        /// readDate is nullable. It has the same type as the value GetReadDate returns and
        /// UpdateReadDate stores.
        /// </summary>
        List<NotificationInfo> GetUnread(User user, DateTime? readDate);

        DateTime? GetReadDate(User user);

        List<NotificationInfo> GetSchedule(int count);

        void MarkAsRead(User user, long id);

        void DeleteOldNotifications(DateTime from);

        void UpdateReadDate(User user, DateTime? date);
    }
}
