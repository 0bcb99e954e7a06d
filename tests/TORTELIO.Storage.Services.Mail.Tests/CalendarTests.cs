using System.Text;
using CalDav.Server.Contracts;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Contracts;
using DaysOfWeek = TORTELIO.Storage.Server.Contracts.Entities.DaysOfWeek;
using TORTELIO.Storage.Server.Contracts.Entities.Calendar;
using TORTELIO.Storage.Server.Contracts.Entities.Email;
using TORTELIO.Storage.Server.Contracts.Events;
using TORTELIO.Storage.Server.Contracts.Messages;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Emails;
using TORTELIO.Storage.Server.Dal.Events;
using TORTELIO.Storage.Server.Services.Events;
using TORTELIO.Storage.Server.Services.Events.Entities;
using TORTELIO.Storage.Server.Services.Impl.AccessRights;
using TORTELIO.Storage.Server.Services.Impl.Events;
using Bralanor.Msa.RabbitMq.Core.Interfaces;
using EventStatus = TORTELIO.Storage.Server.Dal.Events.Entities.EventStatus;

namespace TORTELIO.Storage.Services.Mail.Tests;

/// <summary>
/// Classes in the "mail" collection share one MailHost and run one at a time, so tests make new
/// users instead of cleaning up.
/// </summary>
[Collection("mail")]
public sealed class CalendarTests
{
    readonly MailHost _host;
    readonly ICalendarService _calendars;
    readonly IEventService _events;

    public CalendarTests(MailHost host)
    {
        _host = host;
        _calendars = host.Get<ICalendarService>();
        _events = host.Get<IEventService>();
    }

    /// <summary>
    /// Every event time below is an offset from this instant. The weekly and busy checks count
    /// weekdays from it, so it must stay a Monday at 09:00 UTC.
    /// </summary>
    static readonly DateTime Monday = new DateTime(2031, 3, 3, 9, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// The calendars are listed before GetMain is asked, as the other tests do for a new user.
    /// </summary>
    Calendar Main(User user)
    {
        _calendars.GetCalendars(user);
        return _calendars.GetMain(user);
    }

    static EventDataModel Event(long calendarId, string name, DateTime start, DateTime end, EventRecurringType type = EventRecurringType.NonRecurring)
    {
        return new EventDataModel { CalendarId = calendarId, Name = name, StartDate = start, EndDate = end, Type = type };
    }

    /// <summary>
    /// Saves through the participant action service that the API uses, with SaveType All. MapEvent
    /// stamps the user's id on the event.
    /// </summary>
    EventDataModel Save(User user, EventDataModel model)
    {
        return _host.Get<IEventParticipantActionService>().SaveEvent(new SaveEventRequest { Event = model.MapEvent(user.Id), SaveType = EventSaveType.All }, user);
    }

    /// <summary>
    /// The window starts at Monday midnight and spans 7 × weeks days: weeks = 3 ends 21 days later
    /// at midnight.
    /// </summary>
    List<EventDataModel> Week(User user, long calendarId, int weeks = 1)
    {
        return _events.Get(new GetEventRequest { User = user, CalendarIds = new List<long> { calendarId }, StartDate = Monday.Date, EndDate = Monday.Date.AddDays(7 * weeks) });
    }

    [Fact]
    public void Calendars_are_made_shared_read_only_and_hidden_or_deleted()
    {
        var owner = _host.NewUser();
        // Same customer as the owner, so the calendar can be shared to this user.
        var reader = _host.NewUser(owner.CustomerId);
        var main = Assert.Single(_calendars.GetCalendars(owner));
        Assert.Equal((CalendarType.Main, _calendars.GetMain(owner).Id), (main.Type, main.Id));
        var team = _calendars.Save(new Calendar { Name = "Team", Color = "#ff0000", Type = CalendarType.User, Status = CalendarStatus.Active }, owner);
        // Two calendars: the main one plus Team.
        Assert.Equal(2, _calendars.GetCalendars(owner).Count);

        _host.Get<IAccessRightsService>().AddUsers(new List<long> { team.Id }, new List<long> { reader.Id }, EntityTypes.Calendar, AccessType.Read, owner.Id);
        Assert.Contains(team.Id, _calendars.GetAvailableCalendars(reader).Keys);
        // A Read share lists the calendar but gives no Edit. Saving an event into it is therefore
        // AccessDenied.
        Assert.False(_calendars.HasRightsCalendar(team.Id, reader, AccessType.Edit));
        Assert.Equal(ApiStatusCode.AccessDenied, Assert.Throws<ApiException>(() => Save(reader, Event(team.Id, "Not mine", Monday, Monday.AddHours(1)))).Code);

        // A colour set by the reader stays the reader's own; the owner's calendar keeps red.
        var seen = _calendars.GetAvailableCalendars(reader)[team.Id];
        seen.Color = "#00ff00";
        _calendars.Save(seen, reader);
        Assert.Equal(("#00ff00", "#ff0000"), (_calendars.GetAvailableCalendars(reader)[team.Id].Color, _calendars.Get(team.Uid).Color));

        // The reader's delete only marks its own view InActive. Only the owner's delete removes
        // the calendar.
        _calendars.DeleteCalendar(team.Id, reader, null);
        Assert.Equal(CalendarStatus.InActive, _calendars.GetAvailableCalendars(reader)[team.Id].Status);
        Assert.NotNull(_calendars.Get(team.Uid));
        _calendars.DeleteCalendar(team.Id, owner, null);
        Assert.Null(_calendars.Get(team.Uid));
    }

    [Fact]
    public void Events_one_time_all_day_and_weekly_fill_the_period_less_their_exceptions()
    {
        var user = _host.NewUser();
        var calendar = Main(user);
        Save(user, Event(calendar.Id, "Review", Monday.AddHours(2), Monday.AddHours(3)));
        // All day: midnight Wednesday to midnight Thursday.
        var allDay = Event(calendar.Id, "Holiday", Monday.Date.AddDays(2), Monday.Date.AddDays(3));
        allDay.IsAllDay = true;
        Save(user, allDay);
        var weekly = Event(calendar.Id, "Standup", Monday, Monday.AddMinutes(15), EventRecurringType.Weekly);
        // Count 4 over Monday and Wednesday gives Mon, Wed, Mon+7 and Mon+9, all in the first two
        // weeks. The third week of the window therefore holds none.
        weekly.Recurring = new EventRecurringDataModel { DayOfWeek = DaysOfWeek.Monday | DaysOfWeek.Wednesday, Count = 4 };
        var standup = Save(user, weekly);

        var events = Week(user, calendar.Id, 3);
        Assert.Equal(new[] { "Holiday", "Review", "Standup" }, events.Select(x => x.Name).Distinct().OrderBy(x => x));
        Assert.Equal(new[] { Monday, Monday.AddDays(2), Monday.AddDays(7), Monday.AddDays(9) }, events.Where(x => x.Name == "Standup").Select(x => x.StartDate.Value));

        // A Skipped exception on Mon+2 drops only that occurrence.
        _events.Save(new EventExceptionModel { EventId = standup.Id, StartDate = Monday.AddDays(2), EndDate = Monday.AddDays(2).AddMinutes(15), Status = EventStatus.Skipped }, user);
        var moved = Monday.AddDays(7);
        // StartDate names the occurrence to change (Mon+7). ToDate is where it moves, two hours
        // later; ThisEvent leaves the others in place.
        _events.Save(new EventExceptionModel
        {
            EventId = standup.Id, Event = standup, StartDate = moved, EndDate = moved.AddMinutes(15), ToDate = moved.AddHours(2),
            SaveType = EventSaveType.ThisEvent, Status = EventStatus.Changed
        }, user);
        Assert.Equal(new[] { Monday, moved.AddHours(2), Monday.AddDays(9) }, Week(user, calendar.Id, 3).Where(x => x.Name == "Standup").Select(x => x.StartDate.Value));

        // From 11:00 to 13:00 only Review (11:00–12:00) overlaps; the 09:00 standup has ended. One
        // contact asked gives one result.
        var busy = Assert.Single(_events.CheckIsBusy(new IsBusyRequest { ContactIds = new List<long> { user.ContactId.Value }, StartDate = Monday.AddHours(2), EndDate = Monday.AddHours(4) }));
        Assert.True(busy.IsBusy);
        Assert.Equal("Review", _events.Get(new GetEventRequest { User = user, EventId = Assert.Single(busy.Items).Id }).Single().Name);
        // Busy is an overlap: inside the standup that began before the asked time, free once it ended.
        var contact = new List<long> { user.ContactId.Value };
        // The Mon+9 standup runs 09:00–09:15. A window from 09:05 overlaps it, while one starting
        // at 09:15 does not, so the end is exclusive.
        Assert.True(Assert.Single(_events.CheckIsBusy(new IsBusyRequest { ContactIds = contact, StartDate = Monday.AddDays(9).AddMinutes(5), EndDate = Monday.AddDays(9).AddMinutes(10) })).IsBusy);
        Assert.False(Assert.Single(_events.CheckIsBusy(new IsBusyRequest { ContactIds = contact, StartDate = Monday.AddDays(9).AddMinutes(15), EndDate = Monday.AddDays(9).AddMinutes(30) })).IsBusy);

        // A weekly event with no Recurring days is refused as BadRequest.
        var noDay = Event(calendar.Id, "Broken", Monday, Monday.AddHours(1), EventRecurringType.Weekly);
        Assert.Equal(ApiStatusCode.BadRequest, Assert.Throws<ApiException>(() => Save(user, noDay)).Code);
        var stranger = _host.NewUser();
        // Only the owner deletes. The delete removes every occurrence, including the moved one.
        Assert.Equal(ApiStatusCode.AccessDenied, Assert.Throws<ApiException>(() => _events.Delete(standup.Id, stranger, null)).Code);
        _events.Delete(standup.Id, user, null);
        Assert.DoesNotContain(Week(user, calendar.Id, 3), x => x.Name == "Standup");
    }

    [Fact]
    public void Monthly_fifth_weekday_skips_the_months_that_have_only_four()
    {
        var user = _host.NewUser();
        var calendar = Main(user);
        // In the four months asked, only the first and the last have a fifth Monday, so exactly
        // two occurrences come back.
        var fifthMonday = new DateTime(2031, 3, 31, 9, 0, 0, DateTimeKind.Utc);
        var monthly = Event(calendar.Id, "Fifth", fifthMonday, fifthMonday.AddHours(1), EventRecurringType.Monthly);
        monthly.Recurring = new EventRecurringDataModel { DayOfWeek = DaysOfWeek.Monday, DayNumber = 5 };
        Save(user, monthly);

        var events = _events.Get(new GetEventRequest { User = user, CalendarIds = new List<long> { calendar.Id }, StartDate = new DateTime(2031, 3, 1), EndDate = new DateTime(2031, 7, 1) });
        Assert.Equal(new[] { fifthMonday, new DateTime(2031, 6, 30, 9, 0, 0, DateTimeKind.Utc) }, events.Where(x => x.Name == "Fifth").Select(x => x.StartDate.Value));
    }

    [Fact]
    public void Monthly_day_31_asked_from_a_later_month_keeps_its_day()
    {
        var user = _host.NewUser();
        var calendar = Main(user);
        var start = new DateTime(2031, 1, 31, 9, 0, 0, DateTimeKind.Utc);
        var monthly = Event(calendar.Id, "Month end", start, start.AddHours(1), EventRecurringType.Monthly);
        // Starting the window after a short month shows that day 31 returns in a long month. The
        // three months asked give 31, 30 and 31.
        monthly.Recurring = new EventRecurringDataModel { DayNumber = 31 };
        Save(user, monthly);

        var events = _events.Get(new GetEventRequest { User = user, CalendarIds = new List<long> { calendar.Id }, StartDate = new DateTime(2031, 5, 1), EndDate = new DateTime(2031, 8, 1) });
        Assert.Equal(new[] { 31, 30, 31 }, events.Where(x => x.Name == "Month end").Select(x => x.StartDate.Value.Day));
    }

    [Fact]
    public void CalDav_client_puts_an_event_finds_it_by_time_range_and_deletes_it()
    {
        var user = _host.NewUser();
        var calendar = Main(user);
        var dav = _host.Get<IDavCalendarService>();
        var uid = Guid.NewGuid().ToString();
        // A daily rule with COUNT 3 from Monday 09:00Z puts all three occurrences inside Week.
        var ics = "BEGIN:VCALENDAR\r\nVERSION:2.0\r\nPRODID:-//test//EN\r\nBEGIN:VEVENT\r\nUID:" + uid +
                  "\r\nDTSTART:20310303T090000Z\r\nDTEND:20310303T100000Z\r\nSUMMARY:Planning\r\nRRULE:FREQ=DAILY;COUNT=3\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n";
        var input = new CalendarSerializer().Deserialize<CalendarDav>(new MemoryStream(Encoding.UTF8.GetBytes(ics)));

        dav.Save(calendar.Uid, input, user, null);
        Assert.Equal(3, Week(user, calendar.Id).Count(x => x.Name == "Planning"));
        var info = dav.GetCalendarById(calendar.Uid, user);
        // One day either side of Monday holds the first occurrence.
        var inRange = new FilterDav { Filters = new[] { new FilterDav.CompFilter { TimeRange = new FilterDav.TimeRange { Start = Monday.AddDays(-1), End = Monday.AddDays(1) } } } };
        Assert.Contains(dav.GetObjectsByFilter(info, inRange, user).Cast<CalDav.Server.Contracts.Components.EventDav>(), x => x.UID == uid);
        Assert.Contains("SUMMARY:Planning", dav.GetIcs(_host.Get<IEventRepository>().Get(uid, user.Id)));

        dav.DeleteObject(calendar.Uid, uid, user, null);
        Assert.Empty(dav.GetObjectByUid(calendar.Uid, uid, user));
    }

    [Fact]
    public void Invitations_go_out_to_participants_and_a_received_one_is_answered()
    {
        var user = _host.NewUser();
        var calendar = Main(user);
        // A unique address keeps Contains on the bus from matching mail left by earlier tests.
        var guest = MailHost.Unique("guest") + "@mail.test";
        var meeting = Event(calendar.Id, "Kick-off", Monday, Monday.AddHours(1));
        meeting.Participants = new List<ParticipantModel> { new ParticipantModel { Email = guest, Name = "Guest" } };
        var saved = Save(user, meeting);
        Assert.Equal(guest, Assert.Single(_events.Get(new GetEventRequest { User = user, EventId = saved.Id }).Single().Participants).Email);
        Assert.Contains(_host.Get<ISingleRmqBus>().GetMessageExchange<SendEmailMessage>(nameof(SendEmailMessage)), x => x.ToEmail == guest);

        // Saved first so message.Id is set; the invitation is looked up by that id.
        var message = new EmailMessage { OwnerId = user.Id, FolderId = -user.Id, Uid = 1, Subject = "Invitation", From = new EmailMessageAddress { Address = "boss@mail.test" } };
        _host.Get<IEmailMessageRepository>().Save(new List<EmailMessage> { message });
        var uid = Guid.NewGuid().ToString();
        var invitation = "BEGIN:VCALENDAR\r\nVERSION:2.0\r\nPRODID:-//test//EN\r\nMETHOD:REQUEST\r\nBEGIN:VEVENT\r\nUID:" + uid +
                         "\r\nSEQUENCE:0\r\nDTSTART:20310304T120000Z\r\nDTEND:20310304T130000Z\r\nSUMMARY:Board meeting\r\nORGANIZER:mailto:boss@mail.test\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n";
        var invitations = _host.Get<IEventInvitationService>();
        // The REQUEST is placed in the user's main calendar, as the next assert shows.
        invitations.ProcessInputInvite(message, user, invitation);

        var offered = invitations.GetEventDetail(message.Id, user);
        Assert.Equal(("Board meeting", calendar.Id), (offered.Name, offered.CalendarId));
        invitations.Accept(user, message.Id);
        // Accepting records WillVisit for the user's contact.
        Assert.Equal(AttendingType.WillVisit, Assert.Single(_host.Get<IEventAttendingRepository>().GetByEvents(new List<long> { offered.Id }, user.ContactId)).Type);
        // Another user cannot accept this message's invitation and gets NotFound.
        Assert.Equal(ApiStatusCode.NotFound, Assert.Throws<ApiException>(() => invitations.Accept(_host.NewUser(), message.Id)).Code);
    }
}
