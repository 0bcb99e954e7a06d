/*
 * Settings contract exposing a settable list of event notification items.
 */
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Processing.Handlers.Notifications
{
    public interface IEventNotificationSettings
    {
        List<EventNotificationItem> Items { get; set; }
    }
}
