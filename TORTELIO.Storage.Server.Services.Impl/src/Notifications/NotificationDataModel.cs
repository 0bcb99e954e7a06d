/*
 * Carries a notification to the user with the fields NotificationService.Get copies one to one
 * from each stored unread notification; any of the dates may be null.
 */
using System;
using TORTELIO.Storage.Server.Contracts.Notifications;
using TORTELIO.Storage.Server.Dal.Notifications.Entities;

namespace TORTELIO.Storage.Server.Services.Impl.Notifications
{
    /// <summary>
    /// A notification as a user sees it.
    /// </summary>
    public sealed class NotificationDataModel
    {
        public long Id { get; set; }

        public string Title { get; set; }

        public string Text { get; set; }

        public string Message { get; set; }

        public NotificationType Type { get; set; }

        public NotificationState State { get; set; }

        public DateTime? StartDate { get; set; }

        public DateTime? EndDate { get; set; }

        public DateTime? Timestamp { get; set; }
    }
}
