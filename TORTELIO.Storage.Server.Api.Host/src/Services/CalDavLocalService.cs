/*
 * Answers CalDAV requests by turning calendars and events from IDavCalendarService into WebDAV
 * multistatus XML or iCalendar text, wrapped in a CalDavResult. Events are grouped by UID into one
 * resource each, so PROPFIND, REPORT and GET all serve the same .ics for a group. That grouping
 * also feeds the ETag, a hash of the serialized text, and each calendar's ctag, a hash of its
 * modification time and all its ETags. Request bodies are read synchronously as UTF-8 and parsed
 * with XDocument or the calendar serializer. Paths are cut down to a uid by Uid.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;
using CalDav.Server.Contracts;
using CalDav.Server.Contracts.Components;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using TORTELIO.Storage.Server.Api.Host.Extensions;
using TORTELIO.Storage.Server.Api.Host.Models;
using TORTELIO.Storage.Server.CalDav;
using TORTELIO.Storage.Server.Contracts.Entities.Calendar;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Services.Events;

namespace TORTELIO.Storage.Server.Api.Host.Services
{
    /// <summary>
    /// The CalDAV exchange over the user's calendars: calendars live at
    /// /api/v1/caldav/{calendar uid}/, their events at /api/v1/caldav/{calendar uid}/{event uid}.ics;
    /// one resource holds an event with the changed occurrences that share its uid.
    /// </summary>
    public sealed class CalDavLocalService : ICalDavLocalService
    {
        /// <summary>
        /// Prefix of every href this class emits, for the principal, the calendar home, each
        /// calendar and each event.
        /// </summary>
        const string BasePath = "/api/v1/caldav/";

        readonly IDavCalendarService _davCalendarService;
        readonly IEventService _eventService;

        public CalDavLocalService(IDavCalendarService davCalendarService, IEventService eventService)
        {
            _davCalendarService = davCalendarService;
            _eventService = eventService;
        }

        /// <summary>
        /// Returning false leaves MKCALENDAR allowed, matching the Allow list below.
        /// </summary>
        public bool DisallowMakeCalendar => false;

        /// <summary>
        /// A caller without a user is asked to sign in with Basic, as CalDAV clients do.
        /// </summary>
        public ActionResult GetActionResult(User user)
        {
            // Null tells the caller to go on with the request.
            if (user != null) return null;
            return new CalDavResult
            {
                Status = HttpStatusCode.Unauthorized,
                Headers = new Dictionary<string, string> { { "WWW-Authenticate", "Basic realm=\"CalDAV\"" } }
            };
        }

        public ActionResult OptionsData(HttpRequest request, User user)
        {
            return new CalDavResult
            {
                Headers = new Dictionary<string, string> { { "Allow", "OPTIONS, GET, HEAD, PUT, DELETE, PROPFIND, PROPPATCH, REPORT, MKCALENDAR" } }
            };
        }

        /// <summary>
        /// Without an id: the user's principal. With a calendar uid: the calendar, and with
        /// Depth 1 its events too.
        /// </summary>
        public ActionResult PropFindData(string id, HttpRequest request, User user)
        {
            if (string.IsNullOrEmpty(id))
            {
                // With no calendar id, the user is described as a principal.
                // current-user-principal and principal-URL point at principals/, and
                // calendar-home-set points at calendars/, which is where CalDAV clients go to list
                // calendars.
                return MultiStatus(Response(request.Path.Value,
                    DavHelper.xDav.Element("resourcetype", DavHelper.xDav.Element("collection"), DavHelper.xDav.Element("principal")),
                    DavHelper.xDav.Element("displayname", user.Name),
                    DavHelper.xDav.Element("current-user-principal", DavHelper.xDav.Element("href", BasePath + "principals/")),
                    DavHelper.xDav.Element("principal-URL", DavHelper.xDav.Element("href", BasePath + "principals/")),
                    DavHelper.xCalDav.Element("calendar-home-set", DavHelper.xDav.Element("href", BasePath + "calendars/"))));
            }

            var calendar = _davCalendarService.GetCalendarById(id, user);
            // A null calendar answers 404 before any events are read.
            if (calendar == null) return new CalDavResult { Status = HttpStatusCode.NotFound };

            // Events are fetched even for Depth 0, because the calendar's ctag is computed from
            // their ETags.
            var objects = Resources(_davCalendarService.GetObjects(calendar, user));
            var responses = new List<XElement> { CalendarResponse((CalendarDavInfo)calendar, objects) };
            // Any Depth other than 0, including a missing header, also lists each event resource
            // with its ETag but without its iCalendar data.
            if (request.Headers["Depth"].ToString() != "0")
            {
                responses.AddRange(objects.Select(x => Response(Href(calendar.ID, x.Key), ObjectProps(x, false))));
            }

            return MultiStatus(responses.ToArray());
        }

        public ActionResult PropFindDataCalendars(HttpRequest request, User user)
        {
            var responses = new List<XElement>
            {
                Response(BasePath + "calendars/", DavHelper.xDav.Element("resourcetype", DavHelper.xDav.Element("collection")))
            };
            // Depth 0 returns only the home collection. Otherwise each of the user's calendars is
            // listed with its ctag, which reads every calendar's events.
            if (request.Headers["Depth"].ToString() != "0")
            {
                foreach (var calendar in _davCalendarService.GetCalendars(user).ToList())
                {
                    responses.Add(CalendarResponse((CalendarDavInfo)calendar, Resources(_davCalendarService.GetObjects(calendar, user))));
                }
            }

            return MultiStatus(responses.ToArray());
        }

        /// <summary>
        /// calendar-query (its time-range) or calendar-multiget (its hrefs); each found resource
        /// comes with its iCalendar text.
        /// </summary>
        public ActionResult ReportData(string id, HttpRequest request, User user)
        {
            var calendar = _davCalendarService.GetCalendarById(id, user);
            if (calendar == null) return new CalDavResult { Status = HttpStatusCode.NotFound };

            // The REPORT type is told by the root element, and anything other than
            // calendar-multiget is treated as a calendar-query. An empty or malformed body makes
            // XDocument.Parse throw.
            var body = XDocument.Parse(ReadBody(request)).Root;
            List<ICalendarObject> objects;
            if (body.Name == DavHelper.xCalDav + "calendar-multiget")
            {
                // Each href is reduced to its uid and looked up in calendar id. For example,
                // /api/v1/caldav/home/abc.ics gives abc. An href with no match adds nothing to the
                // answer.
                objects = body.Elements(DavHelper.xDav + "href")
                    .SelectMany(x => _davCalendarService.GetObjectByUid(id, Uid(x.Value), user))
                    .ToList();
            }
            else
            {
                // The filter element may be absent; Filters then yields an empty array.
                var filter = body.Element(DavHelper.xCalDav + "filter");
                objects = _davCalendarService.GetObjectsByFilter(calendar, new FilterDav { Filters = Filters(filter) }, user).ToList();
            }

            // Found objects are regrouped by uid, so each href in the answer carries the full
            // resource along with its calendar-data.
            return MultiStatus(Resources(objects).Select(x => Response(Href(id, x.Key), ObjectProps(x, true))).ToArray());
        }

        public ActionResult DeleteData(string id, string uid, User user, ApiContext context)
        {
            // Deletion is keyed by the uid from the last path segment without .ics. The answer is
            // 204 whenever DeleteObject returns.
            _davCalendarService.DeleteObject(id, Uid(uid), user, context);
            return new CalDavResult { Status = HttpStatusCode.NoContent };
        }

        public ActionResult PutData(string id, string uid, HttpRequest request, User user)
        {
            var calendar = _davCalendarService.GetCalendarById(id, user);
            if (calendar == null) return new CalDavResult { Status = HttpStatusCode.NotFound };

            using var stream = new MemoryStream(Encoding.UTF8.GetBytes(ReadBody(request)));
            var collection = new CalendarSerializer().Deserialize<CalendarCollection>(stream);
            // Every calendar in the uploaded text is saved in turn, and only the last Save result
            // decides the status: 201 when it is non-null, 400 otherwise. A body holding no
            // calendar therefore gives 400.
            Tuple<string, DateTime> saved = null;
            foreach (var dav in collection)
            {
                saved = _davCalendarService.Save(id, dav, user, request.GetApiContext());
            }

            return new CalDavResult { Status = saved == null ? HttpStatusCode.BadRequest : HttpStatusCode.Created };
        }

        /// <summary>
        /// An event put without a calendar goes into the user's main calendar.
        /// </summary>
        public ActionResult PutDataEvent(string uid, HttpRequest request, User user)
        {
            using var stream = new MemoryStream(Encoding.UTF8.GetBytes(ReadBody(request)));
            // The event is built from the iCalendar text by GetRequestFromIcs and saved through
            // the event service. 201 is returned whenever Save returns.
            _eventService.Save(_davCalendarService.GetRequestFromIcs(stream, user));
            return new CalDavResult { Status = HttpStatusCode.Created };
        }

        public ActionResult MakeCalendar(string id, HttpRequest request, User user)
        {
            var body = ReadBody(request);
            // An empty body is allowed; the name then falls back to the path id and no color is
            // set.
            var prop = string.IsNullOrWhiteSpace(body) ? null : XDocument.Parse(body).Descendants(DavHelper.xDav + "prop").FirstOrDefault();
            // The path id becomes the uid and, when no displayname is sent, the name. The Location
            // header uses the ID of the calendar the service returns.
            var calendar = (CalendarDavInfo)_davCalendarService.CreateCalendar(new Calendar
            {
                Name = prop?.Element(DavHelper.xDav + "displayname")?.Value ?? id,
                Color = prop?.Element(DavHelper.xApple + "calendar-color")?.Value,
                Uid = id,
                Type = CalendarType.User,
                Status = CalendarStatus.Active
            }, user);
            return new CalDavResult
            {
                Status = HttpStatusCode.Created,
                Headers = new Dictionary<string, string> { { "Location", BasePath + calendar.ID + "/" } }
            };
        }

        public ActionResult Get(string id, string uid, HttpResponse response, User user)
        {
            // With no calendar id, the lookup goes by uid and the user's id alone; with one, it is
            // limited to that calendar.
            var objects = string.IsNullOrEmpty(id)
                ? _davCalendarService.GetObject(Uid(uid), user.Id)
                : _davCalendarService.GetObjectByUid(id, Uid(uid), user);
            if (!objects.Any()) return new CalDavResult { Status = HttpStatusCode.NotFound };

            // Only the first uid group is served, along with the ETag computed the same way as in
            // PROPFIND and REPORT, so a client can compare the two.
            var resource = Resources(objects).First();
            return new CalDavResult
            {
                Content = Ics(resource),
                ContentType = "text/calendar; charset=utf-8",
                Headers = new Dictionary<string, string> { { "ETag", ETag(resource) } }
            };
        }

        static string ReadBody(HttpRequest request)
        {
            using var reader = new StreamReader(request.Body, Encoding.UTF8);
            return reader.ReadToEndAsync().GetAwaiter().GetResult();
        }

        static string Uid(string value)
        {
            // Keeps the last path segment and strips a trailing .ics in any case. For example,
            // abc.ICS/ gives abc, a path ending in /abc.ics gives abc, and null stays null.
            var name = value?.TrimEnd('/').Split('/').Last();
            return name != null && name.EndsWith(".ics", StringComparison.OrdinalIgnoreCase) ? name[..^4] : name;
        }

        static FilterDav.CompFilter[] Filters(XElement parent)
        {
            // Builds comp-filters recursively, so a VCALENDAR filter holding a VEVENT filter keeps
            // that nesting. Time-range start and end go through ToDateTime with an empty
            // collection. A missing parent gives an empty array.
            return parent?.Elements(DavHelper.xCalDav + "comp-filter").Select(x =>
            {
                var range = x.Element(DavHelper.xCalDav + "time-range");
                return new FilterDav.CompFilter
                {
                    TimeRange = range == null ? null : new FilterDav.TimeRange
                    {
                        Start = range.Attribute("start")?.Value.ToDateTime(new System.Collections.Specialized.NameValueCollection()),
                        End = range.Attribute("end")?.Value.ToDateTime(new System.Collections.Specialized.NameValueCollection())
                    },
                    Filters = Filters(x)
                };
            }).ToArray() ?? new FilterDav.CompFilter[0];
        }

        /// <summary>
        /// The events grouped by uid: one resource each.
        /// </summary>
        static List<IGrouping<string, EventDav>> Resources(IEnumerable<ICalendarObject> objects)
        {
            // Non-EventDav objects are dropped, and groups come out in the order each UID first
            // appears.
            return objects.OfType<EventDav>().GroupBy(x => x.UID).ToList();
        }

        /// <summary>
        /// For example, calendar home and uid abc give /api/v1/caldav/home/abc.ics, which Uid turns
        /// back into abc.
        /// </summary>
        static string Href(string calendarId, string uid) => BasePath + calendarId + "/" + uid + ".ics";

        /// <summary>
        /// The tag of a resource follows its iCalendar text (less the time it was written).
        /// </summary>
        static string ETag(IEnumerable<EventDav> resource) => Tag(string.Join("\n", Ics(resource).Split('\n').Where(x => !x.StartsWith("DTSTAMP"))));

        /// <summary>
        /// Quotes the uppercase hex SHA-1 of the UTF-8 text, forty hex digits, because an HTTP
        /// entity tag is a quoted string.
        /// </summary>
        static string Tag(string text) => "\"" + Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(Encoding.UTF8.GetBytes(text))) + "\"";

        static string Ics(IEnumerable<EventDav> resource)
        {
            // Every event of the group goes into one calendar object, so a single VCALENDAR text
            // holds the whole group.
            var calendar = new CalendarDav();
            foreach (var item in resource)
            {
                calendar.AddItem(item);
            }

            using var stream = new MemoryStream();
            new CalendarSerializer().Serialize(stream, calendar);
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        static object[] ObjectProps(IGrouping<string, EventDav> resource, bool withData)
        {
            // calendar-data is included only for REPORT. PROPFIND passes false, and the resulting
            // null entry is left out of the XML.
            return new object[]
            {
                DavHelper.xDav.Element("getetag", ETag(resource)),
                DavHelper.xDav.Element("getcontenttype", "text/calendar; component=vevent"),
                withData ? DavHelper.xCalDav.Element("calendar-data", Ics(resource)) : null
            };
        }

        static XElement CalendarResponse(CalendarDavInfo calendar, List<IGrouping<string, EventDav>> objects)
        {
            // The ctag hashes the calendar's LastModified ticks joined with every event's ETag, so
            // changing any event or the calendar itself gives a new value.
            var tag = Tag(calendar.LastModified.Ticks + "," + string.Join(",", objects.Select(ETag)));
            return Response(BasePath + calendar.ID + "/",
                DavHelper.xDav.Element("resourcetype", DavHelper.xDav.Element("collection"), DavHelper.xCalDav.Element("calendar")),
                DavHelper.xDav.Element("displayname", calendar.Name),
                DavHelper.xCS.Element("getctag", tag),
                DavHelper.xApple.Element("calendar-color", calendar.Color),
                DavHelper.xCalDav.Element("supported-calendar-component-set", new XElement(DavHelper.xCalDav + "comp", new XAttribute("name", "VEVENT"))),
                DavHelper.xDav.Element("current-user-privilege-set",
                    DavHelper.xDav.Element("privilege", DavHelper.xDav.Element("read")),
                    calendar.HasWriteAccess ? DavHelper.xDav.Element("privilege", DavHelper.xDav.Element("write")) : null));
        }

        static XElement Response(string href, params object[] props)
        {
            // Each response holds one propstat with status 200 for all the given props; null props
            // are omitted.
            return DavHelper.xDav.Element("response",
                DavHelper.xDav.Element("href", href),
                DavHelper.xDav.Element("propstat",
                    DavHelper.xDav.Element("prop", props),
                    DavHelper.xDav.Element("status", "HTTP/1.1 200 OK")));
        }

        static ActionResult MultiStatus(params XElement[] responses)
        {
            // The d, c, cs and ical prefixes are declared once on the root, so child elements
            // serialize with those short prefixes instead of repeating namespace declarations.
            var root = DavHelper.xDav.Element("multistatus",
                new XAttribute(XNamespace.Xmlns + "d", DavHelper.xDav),
                new XAttribute(XNamespace.Xmlns + "c", DavHelper.xCalDav),
                new XAttribute(XNamespace.Xmlns + "cs", DavHelper.xCS),
                new XAttribute(XNamespace.Xmlns + "ical", DavHelper.xApple),
                responses);
            // Returns 207 Multi-Status with the XML document as content.
            return new CalDavResult { Content = new XDocument(root), Status = HttpStatusCode.MultiStatus };
        }
    }
}
