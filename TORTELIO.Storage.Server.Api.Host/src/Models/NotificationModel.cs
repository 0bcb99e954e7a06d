/*
 * Plain data holder for one notification: id, title and text, untyped message and payload, type
 * and state, and optional start, end and timestamp dates.
 */
using System;
using TORTELIO.Storage.Server.Contracts.Notifications;
using TORTELIO.Storage.Server.Dal.Notifications.Entities;

namespace TORTELIO.Storage.Server.Api.Host.Models
{
    public class NotificationModel
    {
        public long Id { get; set; }
        public string Title { get; set; }
        public string Text { get; set; }
        public object Message { get; set; }
        public object Payload { get; set; }
        public NotificationType Type { get; set; }
        public NotificationState State { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public DateTime? Timestamp { get; set; }
    }
}
