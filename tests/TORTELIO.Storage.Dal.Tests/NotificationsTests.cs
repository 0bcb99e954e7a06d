/*
 * Exercises three notification stores. Per-user notifications are saved, linked to users, claimed
 * by the scheduler and marked read. Event notifications are deduplicated by hash, and product
 * notifications are keyed by a string. Each part works on its own random customer, unique hash or
 * unique key, so rows from other runs stay out of the checks.
 */
using TORTELIO.Storage.Dal.Postgre.Impl.Notifications;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Notifications;
using TORTELIO.Storage.Server.Dal.Notifications.Entities;

namespace TORTELIO.Storage.Dal.Tests;

public class NotificationsTests
{
    [Fact]
    public void ScheduledNotificationsArriveOnceAndAreReadPerUser()
    {
        // The random id is folded below int.MaxValue because CustomerId is an int.
        var user = new User { Id = Storage.NewId(), CustomerId = (int)(Storage.NewId() % int.MaxValue) };
        var notifications = new NotificationRepository(Storage.Connections);
        var note = new NotificationInfo { Title = "Maintenance", Text = "Tonight", CustomerId = user.CustomerId, State = NotificationState.Scheduled };
        notifications.Save(new List<NotificationInfo> { note });
        // Save fills note.Id, which Link and every later check rely on.
        notifications.Link(new List<NotificationInfo> { note }, new List<long> { user.Id });
        Assert.Equal(new[] { note.Id }, notifications.Get(user, 0, 10).Select(x => x.Id));

        // The scheduler claims a scheduled notification once, handing it over as arrived.
        var claimed = notifications.GetSchedule(1000).Where(x => x.Id == note.Id).ToList();
        // Other scheduled rows may be claimed as well, so the result is filtered to this note. The
        // second call below must then miss it.
        Assert.Equal(NotificationState.Arrived, Assert.Single(claimed).State);
        Assert.DoesNotContain(notifications.GetSchedule(1000), x => x.Id == note.Id);

        notifications.MarkAsRead(user, note.Id);
        // After MarkAsRead, the single row that GetUnread gives for this user, with a cutoff one
        // day back, has state Archived.
        Assert.Equal(NotificationState.Archived, notifications.GetUnread(user, DateTime.UtcNow.AddDays(-1)).Single().State);

        // Event notifications are kept once per hash.
        var events = new EventNotificationRepository(Storage.Connections);
        var hash = Storage.Unique("event");
        var first = new EventNotification { EntityId = 7, EntityType = EntityTypes.Event, Hash = hash, Key = "reminder", Date = DateTime.UtcNow };
        var second = new EventNotification { EntityId = 7, EntityType = EntityTypes.Event, Hash = hash, Key = "reminder", Date = DateTime.UtcNow.AddMinutes(5) };
        events.Save(new List<EventNotification> { first, second });
        // The second notification shares the first's hash, so saving both leaves it with the
        // first's Id.
        Assert.Equal(first.Id, second.Id);
        events.UpdateStatus(first.Id, EventNotificationStatus.Error);
        // The status set by Id is read back through the hash.
        Assert.Equal(EventNotificationStatus.Error, events.Get(hash).Status);

        // A disabled product notification reads as missing.
        var products = new ProductNotificationRepository(Storage.Connections);
        var key = Storage.Unique("release");
        products.Save(new ProductNotificationContainer { Key = key, Json = "{\"v\":1}", IsEnabled = true });
        Assert.Equal("{\"v\":1}", products.Get(key).Json);
        // Saving the same key with IsEnabled false replaces the first row, so Get returns null.
        products.Save(new ProductNotificationContainer { Key = key, Json = "{\"v\":2}", IsEnabled = false });
        Assert.Null(products.Get(key));
    }
}
