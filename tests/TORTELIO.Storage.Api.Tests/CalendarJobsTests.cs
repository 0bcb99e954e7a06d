/*
 * Drives the calendar part of the storage API end to end through the test host's HTTP client, and
 * each test makes fresh users for its own data. Every request goes through Send, which adds Basic
 * authorization for the given user and password and returns the status with the raw body. Ok wraps
 * Send for JSON routes that must answer 200. Colleague adds a second user under the same customer,
 * which the sharing and invitation tests need. CalDAV and CardDAV are checked with raw iCalendar,
 * vCard and XML bodies, and one test calls the CalDAV date reader directly without HTTP.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Services.Auth;

namespace TORTELIO.Storage.Api.Tests;

/// <summary>
/// Calendars, events, invitations, CalDAV, address books and CardDAV, time zones: each job through
/// the host's HTTP routes.
/// </summary>
[Collection("api")]
public sealed class CalendarJobsTests
{
    readonly ApiHost _host;
    readonly HttpClient _client;

    public CalendarJobsTests(ApiHost host)
    {
        _host = host;
        // One client serves every request of the class; authorization is set per request in Send
        // rather than on the client's default headers, so different users can share it.
        _client = host.Client();
    }

    /// <summary>
    /// 1 March 2032 falls on a Monday, which the weekly recurrence in the events test depends on:
    /// its expected starts are this day and two, seven and nine days later, all at 09:00 UTC.
    /// </summary>
    static readonly DateTime Monday = new DateTime(2032, 3, 1, 9, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Another user of the customer of the given one.
    /// </summary>
    (User User, string Password) Colleague(User of)
    {
        var login = ApiHost.Unique("user");
        // A fixed prefix plus the first six hex digits of a new GUID gives each colleague its own
        // password; it is returned beside the user because Send builds Basic authorization from
        // login and password.
        var password = "Secret#" + Guid.NewGuid().ToString("N")[..6];
        // Registered through the admin path with the given user's customer id,
        // SkipAddCustomerIfNotExists and IsConfirmed set, so the new user belongs to the same
        // customer and is already confirmed.
        var added = _host.Get<IRegistrationService>().AddUserByAdmin(new AddAdminUserRequest
        {
            CustomerId = of.CustomerId, SkipAddCustomerIfNotExists = true, Login = login, Email = login + "@example.com",
            IsConfirmed = true, FirstName = "Boris", Surname = "Petrov", Password = password
        });
        // The user is read back from the repository by the returned id, so tests can read fields
        // such as Login and ContactId from it.
        return (_host.Get<IUserRepository>().Get(added.Id), password);
    }

    async Task<(HttpStatusCode Status, string Body)> Send((User User, string Password) who, string method, string path, object json = null,
        string text = null, string type = null, string depth = null)
    {
        var request = new HttpRequestMessage(new HttpMethod(method), path);
        request.Headers.Authorization = ApiHost.Basic(who.User.Login, who.Password);
        // Depth is sent only when asked; the PROPFIND and REPORT calls pass 1 so the answer covers
        // the collection's members.
        if (depth != null) request.Headers.Add("Depth", depth);
        if (json != null) request.Content = new StringContent(JsonConvert.SerializeObject(json), Encoding.UTF8, "application/json");
        // A text body replaces a JSON body if both are given, since it is set second; CalDAV and
        // CardDAV calls pass text with their own media type.
        if (text != null) request.Content = new StringContent(text, Encoding.UTF8, type);
        var answer = await _client.SendAsync(request);
        // Status and body are returned without any check, so tests can assert on refusals such as
        // 400, 404 or 406.
        return (answer.StatusCode, await answer.Content.ReadAsStringAsync());
    }

    async Task<JToken> Ok((User User, string Password) who, string method, string path, object json = null)
    {
        var (status, body) = await Send(who, method, path, json);
        // The failure message carries method, path, status and body so a failing test shows what
        // the server answered.
        Assert.True(status == HttpStatusCode.OK, $"{method} {path}: {status} {body}");
        // An empty body yields null instead of a parse error.
        return string.IsNullOrEmpty(body) ? null : JToken.Parse(body);
    }

    [Fact]
    public async Task Calendars_are_made_edited_shared_listed_and_deleted()
    {
        var owner = _host.NewUser();
        var reader = Colleague(owner.User);
        // Saving without Id creates the calendar and returns it with its new Id; the same route
        // with that Id updates it.
        var made = await Ok(owner, "POST", "/api/v1/Calendars/Save", new { Name = "Team", Color = "#ff0000", Type = 1, Status = 1 });
        var id = (long)made["Id"];
        await Ok(owner, "POST", "/api/v1/Calendars/Save", new { Id = id, Name = "Team", Color = "#00ff00", Type = 1, Status = 0, TimezoneId = 3 });
        var mine = (JArray)await Ok(owner, "GET", "/api/v1/Calendars");
        // The listing must hold exactly one calendar with this Id, carrying the color and status
        // from the second save.
        Assert.Equal(("#00ff00", 0), ((string)mine.Single(x => (long)x["Id"] == id)["Color"], (int)mine.Single(x => (long)x["Id"] == id)["Status"]));

        // After this share the calendar appears in the colleague's own calendar list.
        await Ok(owner, "POST", "/api/v1/Share", new { Ids = new[] { id }, UserIds = new[] { reader.User.Id }, Type = 0, EntityType = 14 });
        Assert.Contains(((JArray)await Ok(reader, "GET", "/api/v1/Calendars")), x => (long)x["Id"] == id);

        await Ok(owner, "DELETE", $"/api/v1/Calendars?id={id}");
        Assert.DoesNotContain(((JArray)await Ok(owner, "GET", "/api/v1/Calendars")), x => (long)x["Id"] == id);
    }

    [Fact]
    public async Task Events_one_time_all_day_and_weekly_with_an_exception_fill_the_period_and_the_busy_times()
    {
        var user = _host.NewUser();
        // A new user already has at least one calendar, since First is taken from the list without
        // making one.
        var calendar = (long)((JArray)await Ok(user, "GET", "/api/v1/Calendars")).First()["Id"];
        // Review runs 11:00 to 12:00 UTC on the Monday; the busy check at the end overlaps it.
        await Ok(user, "POST", "/api/v1/Events/Save", new { Name = "Review", StartDate = Monday.AddHours(2), EndDate = Monday.AddHours(3), CalendarId = calendar });
        await Ok(user, "POST", "/api/v1/Events/Save", new { Name = "Holiday", StartDate = Monday.Date.AddDays(1), EndDate = Monday.Date.AddDays(2), CalendarId = calendar, IsAllDay = true });
        // DayOfWeek is 1 | 4, that is 5, and Count 4 limits the series; the assertion below shows
        // the occurrences fall on Mondays and Wednesdays: 1, 3, 8 and 10 March at 09:00.
        var weekly = await Ok(user, "POST", "/api/v1/Events/Save", new
        {
            Name = "Standup", StartDate = Monday, EndDate = Monday.AddMinutes(15), CalendarId = calendar, Type = 2,
            Recurring = new { Interval = 1, DayOfWeek = 1 | 4, Count = 4 }
        });
        // Without StartDate the save is refused with 400 and a Description naming the missing
        // field.
        var (status, body) = await Send(user, "POST", "/api/v1/Events/Save", new { Name = "Broken", CalendarId = calendar });
        Assert.Equal((HttpStatusCode.BadRequest, "StartDate can not be null"), (status, (string)JObject.Parse(body)["Description"]));

        // The exception takes the occurrence on Wednesday 3 March and moves it to ToDate, 11:00
        // the same day; both the EventId and the full saved event are passed.
        await Ok(user, "POST", "/api/v1/Events/AddException", new
        {
            EventId = (long)weekly["Id"], Event = weekly, StartDate = Monday.AddDays(2), EndDate = Monday.AddDays(2).AddMinutes(15),
            ToDate = Monday.AddDays(2).AddHours(2), SaveType = 4, Status = 1
        });
        // Two weeks from the Monday's midnight hold all four occurrences of the series.
        var events = (JArray)await Ok(user, "POST", "/api/v1/Calendars/Events", new { Ids = new[] { calendar }, StartDate = Monday.Date, EndDate = Monday.Date.AddDays(14) });
        // Expected starts, sorted: 1 March 09:00, 3 March 11:00 after the exception, 8 March 09:00
        // and 10 March 09:00; the moved occurrence appears once, at its new time only.
        Assert.Equal(new[] { Monday, Monday.AddDays(2).AddHours(2), Monday.AddDays(7), Monday.AddDays(9) },
            events.Where(x => (string)x["Name"] == "Standup").Select(x => DateTime.SpecifyKind((DateTime)x["StartDate"], DateTimeKind.Utc)).OrderBy(x => x));
        Assert.Contains(events, x => (string)x["Name"] == "Holiday");

        // Asks whether the user's contact is busy from 11:30 to 13:00 UTC, with dates in
        // round-trip O format; Review's 11:00 to 12:00 overlaps that window, so the first result
        // reports busy.
        var busy = await Ok(user, "GET", $"/api/v1/Events/IsBusy?contactId={user.User.ContactId}&startDate={Monday.AddHours(2).AddMinutes(30):O}&endDate={Monday.AddHours(4):O}");
        Assert.True((bool)busy[0]["IsBusy"]);
    }

    [Fact]
    public async Task Participants_are_invited_and_answer_while_others_are_refused()
    {
        var owner = _host.NewUser();
        var guest = Colleague(owner.User);
        var calendar = (long)((JArray)await Ok(owner, "GET", "/api/v1/Calendars")).First()["Id"];
        // One participant is an existing contact, the other only an email with a name; the saved
        // event returns both.
        var meeting = await Ok(owner, "POST", "/api/v1/Events/Save", new
        {
            Name = "Design review", StartDate = Monday, EndDate = Monday.AddHours(1), CalendarId = calendar,
            Participants = new object[] { new { ContactId = guest.User.ContactId }, new { Email = ApiHost.Unique("vera") + "@example.org", Name = "Vera" } }
        });
        Assert.Equal(2, ((JArray)meeting["Participants"]).Count);
        var id = (long)meeting["Id"];

        // The guest answers twice with different types for the same times.
        await Ok(guest, "POST", "/api/v1/EventParticipants/Apply", new { EventId = id, Type = 1, StartDate = Monday, EndDate = Monday.AddHours(1) });
        await Ok(guest, "POST", "/api/v1/EventParticipants/Apply", new { EventId = id, Type = 2, StartDate = Monday, EndDate = Monday.AddHours(1) });
        var attending = (JArray)await Ok(owner, "GET", $"/api/v1/EventParticipants?eventId={id}");
        // The list holds one entry, the guest with the second type, so the later answer replaced
        // the earlier one and the email-only participant is not part of this list.
        Assert.Equal((guest.User.ContactId, 2), ((long?)attending.Single()["ContactId"], (int)attending.Single()["Type"]));

        var stranger = _host.NewUser();
        // A user who is not a participant is refused with 406.
        Assert.Equal((HttpStatusCode)406, (await Send(stranger, "POST", "/api/v1/EventParticipants/Apply", new { EventId = id, Type = 1 })).Status);
    }

    [Fact]
    public async Task CalDav_client_lists_puts_finds_by_time_range_gets_and_deletes_an_event()
    {
        var user = _host.NewUser();
        // The default calendar's Uid names its CalDAV collection.
        var uid = (string)((JArray)await Ok(user, "GET", "/api/v1/Calendars")).First()["Uid"];
        // Without credentials the CalDAV root answers 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await _client.SendAsync(new HttpRequestMessage(new HttpMethod("PROPFIND"), "/api/v1/caldav/calendars/"))).StatusCode);
        // With Depth 1 the home lists each calendar as a child href built from its Uid.
        var home = await Send(user, "PROPFIND", "/api/v1/caldav/calendars/", depth: "1");
        Assert.Equal(HttpStatusCode.MultiStatus, home.Status);
        Assert.Contains($"<d:href>/api/v1/caldav/{uid}/</d:href>", home.Body);

        // Lines end in CRLF as iCalendar requires; the event runs 10:00 to 11:00 UTC on 2 March
        // 2032, and its UID matches the resource name used in the PUT.
        var ics = "BEGIN:VCALENDAR\r\nVERSION:2.0\r\nPRODID:-//Test//EN\r\nBEGIN:VEVENT\r\nUID:dav-test-1\r\nDTSTAMP:20320301T080000Z\r\n" +
            "DTSTART:20320302T100000Z\r\nDTEND:20320302T110000Z\r\nSUMMARY:Put by a client\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n";
        Assert.Equal(HttpStatusCode.Created, (await Send(user, "PUT", $"/api/v1/caldav/{uid}/dav-test-1.ics", text: ics, type: "text/calendar")).Status);
        // The same body under an unknown calendar Uid is refused with 404, so the PUT does not
        // create a calendar.
        Assert.Equal(HttpStatusCode.NotFound, (await Send(user, "PUT", $"/api/v1/caldav/{Guid.NewGuid()}/dav-test-2.ics", text: ics, type: "text/calendar")).Status);

        // Builds a calendar-query REPORT body asking for the etag and data of VEVENTs that overlap
        // the given UTC range.
        string Query(string start, string end) => "<c:calendar-query xmlns:d=\"DAV:\" xmlns:c=\"urn:ietf:params:xml:ns:caldav\"><d:prop><d:getetag/><c:calendar-data/></d:prop>" +
            $"<c:filter><c:comp-filter name=\"VCALENDAR\"><c:comp-filter name=\"VEVENT\"><c:time-range start=\"{start}\" end=\"{end}\"/></c:comp-filter></c:comp-filter></c:filter></c:calendar-query>";
        // A range covering 2 March returns the event's data in a 207 answer.
        var found = await Send(user, "REPORT", $"/api/v1/caldav/{uid}", text: Query("20320302T000000Z", "20320303T000000Z"), type: "application/xml", depth: "1");
        Assert.Equal(HttpStatusCode.MultiStatus, found.Status);
        Assert.Contains("SUMMARY:Put by a client", found.Body);
        // A range in April does not cover the event, so its resource name is absent from that
        // answer.
        Assert.DoesNotContain("dav-test-1", (await Send(user, "REPORT", $"/api/v1/caldav/{uid}", text: Query("20320401T000000Z", "20320402T000000Z"), type: "application/xml")).Body);

        var get = await Send(user, "GET", $"/api/v1/caldav/{uid}/dav-test-1.ics");
        Assert.Equal(HttpStatusCode.OK, get.Status);
        Assert.StartsWith("BEGIN:VCALENDAR", get.Body);
        // DELETE answers 204, and a following GET of the same resource answers 404.
        Assert.Equal(HttpStatusCode.NoContent, (await Send(user, "DELETE", $"/api/v1/caldav/{uid}/dav-test-1.ics")).Status);
        Assert.Equal(HttpStatusCode.NotFound, (await Send(user, "GET", $"/api/v1/caldav/{uid}/dav-test-1.ics")).Status);
    }

    [Fact]
    public async Task Address_books_hold_contacts_that_CardDav_lists_gets_and_puts_as_vcards()
    {
        var user = _host.NewUser();
        // The saved book's Id also names its CardDAV collection.
        var book = (long)(await Ok(user, "POST", "/api/v1/AddressBook/Save", new { Name = "Suppliers" }))["Id"];
        // A link needs a Contact object; the same call without one is refused with 400.
        var link = await Ok(user, "POST", "/api/v1/AddressBook/SaveLink", new
        {
            AddressBookId = book, Name = "Oleg Kuznetsov", Email = ApiHost.Unique("oleg") + "@example.org", PhoneNumbers = "+7 900 111 22 33",
            Contact = new { FirstName = "Oleg", Surname = "Kuznetsov" }
        });
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(user, "POST", "/api/v1/AddressBook/SaveLink", new { AddressBookId = book, Name = "No contact" })).Status);

        // Depth 1 lists each link as book id, then link id with a .vcf suffix, in a 207 answer.
        var listed = await Send(user, "PROPFIND", $"/api/v1/carddav/{book}", depth: "1");
        Assert.Equal((HttpStatusCode)207, listed.Status);
        Assert.Contains($"/api/v1/carddav/{book}/{(long)link["Id"]}.vcf", listed.Body);
        var card = await Send(user, "GET", $"/api/v1/carddav/{book}/{(long)link["Id"]}.vcf");
        // The link's PhoneNumbers text comes back as the card's TEL line.
        Assert.Contains("TEL:+7 900 111 22 33", card.Body);

        var vcard = $"BEGIN:VCARD\r\nVERSION:3.0\r\nFN:Vera Smirnova\r\nN:Smirnova;Vera;;;\r\nEMAIL:{ApiHost.Unique("vera")}@example.org\r\nTEL:+7 900 555 66 77\r\nEND:VCARD\r\n";
        // Built by hand rather than through Send because the response headers are needed: the
        // following GET reads the Location the server answers with, so the card may be stored
        // under a name other than client-card.vcf.
        var request = new HttpRequestMessage(HttpMethod.Put, $"/api/v1/carddav/{book}/client-card.vcf") { Content = new StringContent(vcard, Encoding.UTF8, "text/vcard") };
        request.Headers.Authorization = ApiHost.Basic(user.User.Login, user.Password);
        var put = await _client.SendAsync(request);
        Assert.Equal(HttpStatusCode.Created, put.StatusCode);
        Assert.Contains("N:Smirnova;Vera", (await Send(user, "GET", put.Headers.Location.OriginalString)).Body);
        // A body that is not a vCard is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(user, "PUT", $"/api/v1/carddav/{book}/bad.vcf", text: "not a card", type: "text/vcard")).Status);
        var links = await Ok(user, "POST", "/api/v1/AddressBook/Links", new { Ids = new[] { book } });
        // Both the link saved through the API and the card put through CardDAV appear in the
        // book's links, sorted by name.
        Assert.Equal(new[] { "Oleg Kuznetsov", "Vera Smirnova" }, links["Items"].Select(x => (string)x["Name"]).OrderBy(x => x));
    }

    [Fact]
    public async Task Time_zones_are_listed_with_their_offsets_in_minutes()
    {
        var zones = (JArray)await Ok(_host.NewUser(), "GET", "/api/v1/Timezone");
        // Offsets are whole minutes: one zone is three hours east of UTC, and the next is three
        // and a half hours west, so a half-hour offset keeps its 30 minutes and a western zone is
        // negative.
        Assert.Equal(180, (int)zones.First(x => (string)x["Name"] == "Europe/Moscow")["UtcOffsetMinutes"]);
        Assert.Equal(-210, (int)zones.First(x => (string)x["Name"] == "America/St_Johns")["UtcOffsetMinutes"]);
    }

    [Fact]
    public void A_time_with_a_zone_is_read_with_that_zone_s_offset_on_that_date()
    {
        // Calls the CalDAV date reader directly and passes the zone as a TZID parameter, as an
        // iCalendar property would carry it.
        DateTime? Read(string value, string tzid) => TORTELIO.Storage.Server.CalDav.DavHelper.ToDateTime(value, new System.Collections.Specialized.NameValueCollection { { "TZID", tzid } });
        // 09:00 in Chicago on 15 January is standard time, UTC-6, so it reads as 15:00.
        Assert.Equal(new DateTime(2024, 1, 15, 15, 0, 0), Read("20240115T090000", "America/Chicago"));
        // 09:00 in Berlin on 15 July is summer time, UTC+2, so it reads as 07:00: the offset is
        // the one in force on that date, not a fixed one.
        Assert.Equal(new DateTime(2024, 7, 15, 7, 0, 0), Read("20240715T090000", "Europe/Berlin"));
    }

    [Fact]
    public async Task CalDav_client_checks_its_calendar_with_HEAD()
    {
        var user = _host.NewUser();
        var uid = (string)((JArray)await Ok(user, "GET", "/api/v1/Calendars")).First()["Uid"];
        // A HEAD on the calendar's collection path, with its trailing slash, answers 200.
        Assert.Equal(HttpStatusCode.OK, (await Send(user, "HEAD", $"/api/v1/caldav/{uid}/")).Status);
    }
}
