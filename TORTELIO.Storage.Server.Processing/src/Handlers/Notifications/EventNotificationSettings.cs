/*
 * Reminder configuration: a list of items, each with a lead time in minutes before an event start,
 * a name and a message settings key.
 */
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Processing.Handlers.Notifications
{
    public sealed class EventNotificationItem
    {
        public int Interval { get; set; }

        public string Name { get; set; }

        public string MessageSettingsKey { get; set; }
    }

    public sealed class EventNotificationSettings : IEventNotificationSettings
    {
        public List<EventNotificationItem> Items { get; set; }
    }
}
