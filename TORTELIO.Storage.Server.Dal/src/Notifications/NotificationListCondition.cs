/*
 * Holds an optional lower date bound for listing notifications.
 */
using System;

namespace TORTELIO.Storage.Server.Dal.Notifications
{
    public class NotificationListCondition
    {
        public DateTime? From { get; set; }
    }
}
