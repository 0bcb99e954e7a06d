using System;
using TORTELIO.Storage.Server.Contracts.Notifications;

namespace TORTELIO.Storage.Server.Dal.Notifications.Entities
{
    /// <summary>
    /// A notification (table Notifications) and, when read for a user, that user's state of it
    /// (table NotificationUsers).
    /// </summary>
    public class NotificationInfo
    {
        public long Id { get; set; }

        public string Title { get; set; }

        public string Text { get; set; }

        public string Message { get; set; }

        public NotificationType Type { get; set; }

        public DateTime? StartDate { get; set; }

        public DateTime? EndDate { get; set; }

        public int CustomerId { get; set; }

        public NotificationState State { get; set; }

        public long? UserId { get; set; }

        public DateTime? Timestamp { get; set; }
    }
}
