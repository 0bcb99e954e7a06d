/*
 * Carries a notification about an event with a title, description, icon and type, an optional
 * start and end date, and the customer and user it concerns.
 */
using TORTELIO.Storage.Server.Contracts.Notifications;
using System;

namespace TORTELIO.Storage.Server.Dal.Notifications.Entities
{
    public sealed class EventNotificationMessage
    {
        public long EventId { get; set; }

        public string Title { get; set; }

        public string Description { get; set; }

        public long? IconId { get; set; }

        public NotificationType Type { get; set; }

        public DateTime? StartDate { get; set; }

        public DateTime? EndDate { get; set; }

        public int CustomerId { get; set; }

        public long UserId { get; set; }
    }
}
