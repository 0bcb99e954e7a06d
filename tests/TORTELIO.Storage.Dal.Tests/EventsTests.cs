/*
 * Runs the event repository against the storage database through the shared connection provider.
 * Each test makes its owner with a random id, so rows from other runs don't match. A calendar is
 * saved first, then an EventDetail that carries the name, owner and calendar, then an Event that
 * adds a date and points at that detail through Details. Lookups by calendar return the events
 * together with their details. The tests cover storing, finding and deleting events, adding a
 * recurrence, deleting a category as another user, and moving an event between calendars.
 */
using TORTELIO.Storage.Dal.Postgre.Impl.Calendars;
using TORTELIO.Storage.Dal.Postgre.Impl.Events;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Contracts.Events;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Calendars;
using TORTELIO.Storage.Server.Dal.Events;

namespace TORTELIO.Storage.Dal.Tests;

public class EventsTests
{
    [Fact]
    public void CalendarEventsAreStoredFoundByCalendarAndDeleted()
    {
        // Only Id and CustomerId are set, and the user is never stored: its id only fills OwnerId
        // and the request's User.
        var owner = new User { Id = Storage.NewId(), CustomerId = 1 };
        var calendars = new CalendarRepository(Storage.Connections);
        // The returned calendar carries the Id that every later detail and request uses.
        var main = calendars.Save(new Calendar { Name = "Main", OwnerId = owner.Id, CustomerId = 1, Type = CalendarType.Main, Status = CalendarStatus.Active });
        // An owner has one main calendar: a second one is not stored.
        Assert.Equal(0, calendars.Save(new Calendar { Name = "Main again", OwnerId = owner.Id, CustomerId = 1, Type = CalendarType.Main }).Id);
        // GetMain must still give the first calendar after the second one was refused.
        Assert.Equal(main.Id, calendars.GetMain(owner).Id);

        // The event repository gets its own recurring repository over the same connections.
        var events = new EventRepository(Storage.Connections, new EventRecurringRepository(Storage.Connections));
        // The detail is saved first, and the returned object is the one the Event and the later
        // lookups use.
        var detail = events.Save(new EventDetail { Name = "Planning", OwnerId = owner.Id, CalendarId = main.Id, DurationInSeconds = 3600, CurrentUserId = owner.Id });
        var start = new DateTime(2030, 1, 14, 9, 0, 0);
        // This Date must come back unchanged, as the check on found[0].Date expects.
        events.Save(new Event { Date = start, Status = EventStatus.None, Details = detail });

        // The request filters by the main calendar's id for this owner, so only this run's single
        // event is found.
        var found = events.Get(new EventDataRequest { CalendarIds = new List<long> { main.Id }, User = owner });
        Assert.Equal(new[] { "Planning" }, found.Select(x => x.Details.Name));
        Assert.Equal(start, found[0].Date);
        // A lookup by the detail id returns the same Uid, which the deleted-events check later
        // looks for.
        Assert.Equal(detail.Uid, events.Get(detail.Id).Details.Uid);

        // Saving changes to an event that is not stored fails.
        var missing = new EventDetail { Id = detail.Id + 1_000_000, Name = "Ghost", OwnerId = owner.Id, CalendarId = main.Id };
        // The id is the stored one plus a million, which the test takes to be free. Saving a
        // detail with that Id throws ApiException instead of inserting a row.
        Assert.Throws<ApiException>(() => events.Save(missing));

        // A deleted event leaves its uid among the calendar's deleted events.
        events.Delete(detail.Id);
        // Once the detail is deleted, the same calendar request returns no events.
        Assert.Empty(events.Get(new EventDataRequest { CalendarIds = new List<long> { main.Id }, User = owner }));
        Assert.Contains(events.GetDeletedEvents(main.Id), x => x.Uid == detail.Uid);
    }

    [Fact]
    public void RecurrenceAddedToAStoredEventIsLinkedToIt()
    {
        var owner = new User { Id = Storage.NewId(), CustomerId = 1 };
        var calendar = new CalendarRepository(Storage.Connections).Save(new Calendar { Name = "Work", OwnerId = owner.Id, CustomerId = 1, Type = CalendarType.User, Status = CalendarStatus.Active });
        var events = new EventRepository(Storage.Connections, new EventRecurringRepository(Storage.Connections));
        var detail = events.Save(new EventDetail { Name = "Stand-up", OwnerId = owner.Id, CalendarId = calendar.Id, DurationInSeconds = 900, CurrentUserId = owner.Id });

        // Recurring is set on the detail that is already stored and saved again, so this Save
        // changes the existing row.
        detail.Recurring = new EventRecurring { StartDate = new DateTime(2030, 1, 14, 9, 0, 0), Interval = 1 };
        events.Save(detail);

        // GetRecurring with the calendar filter returns details, which are compared by Id with the
        // stored one.
        var recurring = events.GetRecurring(new EventDataRequest { CalendarIds = new List<long> { calendar.Id }, User = owner });
        Assert.Equal(new[] { detail.Id }, recurring.Select(x => x.Id));
    }

    [Fact]
    public void DeletingACategoryOfAnotherUserLeavesItsEventsAlone()
    {
        var owner = new User { Id = Storage.NewId(), CustomerId = 1 };
        var calendar = new CalendarRepository(Storage.Connections).Save(new Calendar { Name = "Home", OwnerId = owner.Id, CustomerId = 1, Type = CalendarType.User, Status = CalendarStatus.Active });
        var categories = new EventCategoryRepository(Storage.Connections);
        var category = categories.Save(new EventCategory { Name = "Sport", UserId = owner.Id, CustomerId = 1 });
        var events = new EventRepository(Storage.Connections, new EventRecurringRepository(Storage.Connections));
        // Category is passed as the saved object, which carries its Id.
        var detail = events.Save(new EventDetail { Name = "Run", OwnerId = owner.Id, CalendarId = calendar.Id, Category = category, CurrentUserId = owner.Id });

        // The second argument is a fresh random id rather than the owner's, so the delete is made
        // as another user.
        categories.Delete(category.Id, Storage.NewId());

        // The ?. turns a dropped category into a failed comparison instead of a
        // NullReferenceException.
        Assert.Equal(category.Id, events.Get(detail.Id).Details.Category?.Id);
    }

    [Fact]
    public void AnEventMovedToAnotherCalendarOutlivesClearingTheOldOne()
    {
        var owner = new User { Id = Storage.NewId(), CustomerId = 1 };
        var calendars = new CalendarRepository(Storage.Connections);
        var home = calendars.Save(new Calendar { Name = "Home", OwnerId = owner.Id, CustomerId = 1, Type = CalendarType.User, Status = CalendarStatus.Active });
        var work = calendars.Save(new Calendar { Name = "Work", OwnerId = owner.Id, CustomerId = 1, Type = CalendarType.User, Status = CalendarStatus.Active });
        var events = new EventRepository(Storage.Connections, new EventRecurringRepository(Storage.Connections));
        var detail = events.Save(new EventDetail { Name = "Review", OwnerId = owner.Id, CalendarId = home.Id, DurationInSeconds = 3600, CurrentUserId = owner.Id });
        events.Save(new Event { Date = new DateTime(2030, 1, 15, 10, 0, 0), Status = EventStatus.None, Details = detail });

        // ChangeCalendar takes the target calendar first and the detail id second.
        events.ChangeCalendar(work.Id, detail.Id);
        // The home calendar is cleared after the move, and the work calendar query must still find
        // the moved event.
        events.ClearCalendar(home.Id);

        var found = events.Get(new EventDataRequest { CalendarIds = new List<long> { work.Id }, User = owner });
        Assert.Equal(new[] { "Review" }, found.Select(x => x.Details.Name));
    }
}
