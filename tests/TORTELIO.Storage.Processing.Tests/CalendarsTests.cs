/*
 * Checks how RestoreCalendarsMessage is handled. Events are stored through the repositories taken
 * from the host, the message is published, and the target calendar is read back. The tests do not
 * assume the copy is done when Publish returns. They wait for a first result, then pause and read
 * again to catch any extra copies.
 */
using TORTELIO.Storage.Server.Contracts.Events;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Calendars;
using TORTELIO.Storage.Server.Dal.Events;
using TORTELIO.Storage.Server.Processing.Handlers.Calendars;

namespace TORTELIO.Storage.Processing.Tests;

[Collection(nameof(ProcessingHost))]
public sealed class CalendarsTests(ProcessingHost host)
{
    [Fact]
    public void RestoreCopiesTheEventsOfOneCalendarIntoAnotherButNotThoseStillStoredUnderTheirExternalId()
    {
        // NewUser gives a customer id and a user id; the login is not needed here.
        var (customerId, userId, _) = ProcessingHost.NewUser();
        var owner = new User { Id = userId, CustomerId = customerId };
        var calendars = host.Get<ICalendarRepository>();
        var events = host.Get<IEventRepository>();
        var from = calendars.Save(new Calendar { Name = "Old", OwnerId = userId, CustomerId = customerId, Type = CalendarType.User, Status = CalendarStatus.Active });
        var to = calendars.Save(new Calendar { Name = "New", OwnerId = userId, CustomerId = customerId, Type = CalendarType.User, Status = CalendarStatus.Active });
        // The start is relative to today, so the test does not rely on a fixed date.
        var start = DateTime.UtcNow.Date.AddDays(3).AddHours(9);
        // The first event has no ExternalId and the second has a unique one. Only the first is
        // expected in the target calendar.
        foreach (var (name, externalId) in new[] { ("Planning", (string)null), ("Imported review", ProcessingHost.Unique("ext")) })
        {
            var detail = events.Save(new EventDetail { Name = name, ExternalId = externalId, OwnerId = userId, CalendarId = from.Id, DurationInSeconds = 3600, CurrentUserId = userId });
            events.Save(new Event { Date = start, Status = EventStatus.None, Details = detail });
        }

        host.Publish(new RestoreCalendarsMessage { FromCalendarId = from.Id, ToCalendarId = to.Id });

        var request = new EventDataRequest { CalendarIds = new List<long> { to.Id }, User = owner };
        var restored = ProcessingHost.Wait(() => events.Get(request), x => x.Count > 0);
        // Waiting only for a first event could stop before a late second copy arrives, so the test
        // pauses and reads again before comparing.
        Thread.Sleep(1000);
        restored = events.Get(request);
        Assert.Equal(new[] { "Planning" }, restored.Select(x => x.Details.Name));
        Assert.Equal(start, restored[0].Date);
        // The source calendar still holds both events, so the restore copies them rather than
        // moving them.
        Assert.Equal(2, events.Get(new EventDataRequest { CalendarIds = new List<long> { from.Id }, User = owner }).Count);
    }

    [Fact]
    public void RestoringTwiceCopiesAnEventWithoutExternalIdOnce()
    {
        var (customerId, userId, _) = ProcessingHost.NewUser();
        var calendars = host.Get<ICalendarRepository>();
        var events = host.Get<IEventRepository>();
        var from = calendars.Save(new Calendar { Name = "Old", OwnerId = userId, CustomerId = customerId, Type = CalendarType.User, Status = CalendarStatus.Active });
        var to = calendars.Save(new Calendar { Name = "New", OwnerId = userId, CustomerId = customerId, Type = CalendarType.User, Status = CalendarStatus.Active });
        var detail = events.Save(new EventDetail { Name = "Planning", OwnerId = userId, CalendarId = from.Id, DurationInSeconds = 3600, CurrentUserId = userId });
        events.Save(new Event { Date = DateTime.UtcNow.Date.AddDays(3).AddHours(9), Status = EventStatus.None, Details = detail });
        var request = new EventDataRequest { CalendarIds = new List<long> { to.Id }, User = new User { Id = userId, CustomerId = customerId } };

        host.Publish(new RestoreCalendarsMessage { FromCalendarId = from.Id, ToCalendarId = to.Id });
        // The test waits for the first copy before sending the second message, so the second
        // restore runs with the copy already in the target calendar.
        ProcessingHost.Wait(() => events.Get(request), x => x.Count > 0);
        host.Publish(new RestoreCalendarsMessage { FromCalendarId = from.Id, ToCalendarId = to.Id });

        // The pause gives a duplicate from the second restore time to appear before the single
        // name is checked.
        Thread.Sleep(1500);
        Assert.Equal(new[] { "Planning" }, events.Get(request).Select(x => x.Details.Name));
    }
}
