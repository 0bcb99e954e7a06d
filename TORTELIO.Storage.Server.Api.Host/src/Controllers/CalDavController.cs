/*
 * Serves a CalDAV-style protocol, answering both under api/v1/CalDav and at the site root. Verbs
 * include HEAD, OPTIONS, PROPFIND, PROPPATCH, REPORT, PUT, DELETE, MKCALENDAR and GET. Every
 * action first calls ICalDavLocalService.GetActionResult with the current user and returns its
 * result unchanged when it is not null. Only when that result is null does the action pass the
 * request to the matching service method. The discovery routes instead build a fixed XML document
 * that embeds the configured WebDAV URL. The order matters: GetActionResult must run first,
 * because its non-null answer replaces the normal response entirely.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

using Newtonsoft.Json;

using TORTELIO.Storage.Server.Api.Host.Common;
using TORTELIO.Storage.Server.Api.Host.Extensions;
using TORTELIO.Storage.Server.Api.Host.Models;
using TORTELIO.Storage.Server.Api.Host.Services;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Entities.Calendar;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Services.Events;
using TORTELIO.Storage.Server.Services.Events.Entities;

namespace TORTELIO.Storage.Server.Api.Host.Controllers
{
    /// <summary>
    /// There is no class-level Authorize attribute. The two Route attributes make every action
    /// route exist both under api/v1/CalDav and directly at the root.
    /// </summary>
    [ApiController]
    [Route ("api/v1/[controller]")]
    [Route ("")]
    public class CalDavController : BaseController
    {
        private readonly IDavCalendarService _calendarService;
        private readonly ICalDavLocalService _calDavLocalService;
        /// <summary>
        /// Used only by GetWellKnown, to read the base URL that is placed into the XML namespace
        /// attributes.
        /// </summary>
        private readonly IMessageSettingsService _messageSettingsService;

        public CalDavController(IDavCalendarService calendarService, ICalDavLocalService calDavLocalService, IMessageSettingsService messageSettingsService)
        {
            _calendarService = calendarService;
            _calDavLocalService = calDavLocalService;
            _messageSettingsService = messageSettingsService;
        }
        /// <summary>
        /// Catch-all path with HEAD: any path answers with only the result of GetActionResult. When
        /// that is null, the action answers 200 OK with no body.
        /// </summary>
        [ApiExplorerSettings(IgnoreApi = true)]
        [Route("{*path}"), Route("")]
        [HttpHead]
        public ActionResult Head()
        {
            var result = _calDavLocalService.GetActionResult(CurrentUser);
            return result ?? new CalDavResult { Status = HttpStatusCode.OK };
        }


        [Route("{*path}"), Route("")]
        [HttpOptions]
        [ApiExplorerSettings(IgnoreApi = true)]
        public async Task<ActionResult<string>> Options()
        {

            // When GetActionResult gives null, the OPTIONS response is built by the service from
            // the raw request.
            var result = _calDavLocalService.GetActionResult(CurrentUser);
            return result ?? _calDavLocalService.OptionsData(Request, CurrentUser);
        }

        [Route ("events"), Route ("events/{id}"), Route("{id}")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [AcceptVerbs ("PROPFIND")]
        public IActionResult PropFind([FromRoute]string id = null)
        {
            var result = _calDavLocalService.GetActionResult(CurrentUser);
            if (result != null) return result;
            result = _calDavLocalService.PropFindData(id, Request, CurrentUser);
            return result;
        }

        [Route ("events/{id}")]
        [Route("{id}")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [AcceptVerbs ("PROPPATCH")]
        public IActionResult Proppatch ([FromRoute]string id = null)
        {
            var result = _calDavLocalService.GetActionResult(CurrentUser);
            if (result != null) return result;
            // PROPPATCH is answered by the same PropFindData call that PROPFIND uses, with the
            // same id, request and user.
            result = _calDavLocalService.PropFindData(id, Request, CurrentUser);
            return result;
        }


        [Route ("principals")]
        [Route ("principals/{id}")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [AcceptVerbs ("PROPFIND")]
        public IActionResult UserPrincipals ()
        {
            var user = CurrentUser;

            var result = _calDavLocalService.GetActionResult(user);
            if (result != null) return result;
            // Principal lookups always pass an empty string as the id, even when the route carries
            // an {id} segment.
            result =  _calDavLocalService.PropFindData(string.Empty, Request, user);

            return result;
        }

        [Route(".well-known")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [AcceptVerbs("PROPFIND")]
        public IActionResult WellKnown()
        {
            return GetWellKnown();
        }

        [Route("calendar/dav/{username}/user/")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [AcceptVerbs("PROPFIND")]
        public IActionResult UserInfo([FromQuery] string username)
            => GetWellKnown();


        private IActionResult GetWellKnown()
        {

            var user = CurrentUser;
            var result = _calDavLocalService.GetActionResult(user);

            if (result != null) return result;
            // Reads the WebDavUrl setting, falling back to the WebDavUrlDefault key when it is not
            // set. The value is inserted into the markup as raw text.
            var httpsSetting = _messageSettingsService.GetDefault(MessageKeys.WebDavUrl, MessageKeys.WebDavUrlDefault);

            //Use the Base Address
            string item = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + "<caldav xmlns=\"" + httpsSetting + @"/ns/"">" + "  <response xmlns:cs=\"" + httpsSetting + @"/""/>" + "  <displayname>TORTELIO CalDAV Server</displayname>" + "  <productname>CalDAV TORTELIO Server</productname>" + "  <!-- Commonly used URIs -->" +
                "  <principaluri>/api/v1/caldav/principals/</principaluri>" +
                "  <resourcetype/> <calendarobject/>" + "  <collection/>" + "  <multidayevent/>" +
                "    <!-- Optional URIs -->" +
                "  <calendarwellknown>/api/v1/caldav/calendars/</calendarwellknown> " +
                "  <!-- <aclwellknown>/api/v1/webdav/.well-known/acl/</aclwellknown -->" +
                "  <timezone>Europe/Moscow</timezone>" + "  </caldav>";
            // XDocument.Parse throws if the assembled text is not well-formed. A setting value
            // containing a double quote, for example, would break the attribute quoting and cause
            // that exception.
            var doc = System.Xml.Linq.XDocument.Parse(item);
            // The document goes back with status 207 Multi-Status and content type text/xml.
            return new CalDavResult { Content = doc, Status = HttpStatusCode.MultiStatus, ContentType = "text/xml" };
        }

        [Route("calendars"), Route("calendars/{user}")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [AcceptVerbs("PROPFIND")]
        public IActionResult PropFindCalendars()
        {
            var user = CurrentUser;

            var result = _calDavLocalService.GetActionResult(user);
            if (result != null) return result;
            // Both calendar-collection routes ignore the {user} segment; the service works from
            // the request and CurrentUser.
            result = _calDavLocalService.PropFindDataCalendars(Request, CurrentUser);
            return result;

        }

        [Route ("")]
        [HttpGet]
        public IActionResult PropGet()=> GetWellKnown();


        [Route("")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [AcceptVerbs("PROPFIND")]
        public IActionResult PropFind2()
        {
            var user = CurrentUser;
            var result = _calDavLocalService.GetActionResult(user);
            if (result != null) return result;

            result = _calDavLocalService.PropFindDataCalendars(Request, CurrentUser);
            return result;
        }

        [ApiExplorerSettings(IgnoreApi = true)]
        [AcceptVerbs("REPORT")]
        [Route("{id}"), Route("calendars/{id}"), Route("events"), Route("events/{id}")]
        public async Task<ActionResult<string>> Report([FromRoute] string id)
        {
            var result = _calDavLocalService.GetActionResult(CurrentUser);
            // The id is null on the "events" route, and the service receives it as null.
            return result ?? _calDavLocalService.ReportData(id, Request, CurrentUser);
        }

        [HttpDelete, Route("{id}/{uid}"), Route("{uid}"), Route("events/{uid}"),Route("events/{id}/{uid}")]
        public async Task<IActionResult> Delete([FromRoute] string uid,[FromRoute] string id = null)
        {
            var user = CurrentUser;
            var result = _calDavLocalService.GetActionResult(user);
            // Only the part before the first dot is kept, so "abc.ics" becomes "abc" and "abc"
            // stays as it is. This trimming runs before the GetActionResult check.
            uid = uid.Split(new[] {'.'}).FirstOrDefault();
            if (result != null) return result;
            if (string.IsNullOrEmpty(id))
            {
                // Without a calendar id segment, the trimmed uid is passed as both the calendar id
                // and the event uid.
                return _calDavLocalService.DeleteData(uid, uid, user, Request.GetApiContext());
            }
            return _calDavLocalService.DeleteData(id, uid, user, Request.GetApiContext());
        }

        [Route ("{id}/{uid}"), Route("{uid}")]
        [HttpPut, Consumes ("text/calendar"), Route("events/{uid}"), Route("events"),Route("events/{id}/{uid}")]
        [ApiExplorerSettings(IgnoreApi = true)]
        public async Task<IActionResult> Put([FromRoute]string uid, [FromRoute] string id = null)
        {
            var result = _calDavLocalService.GetActionResult(CurrentUser);
            if (result != null) return result;
            if (string.IsNullOrEmpty(id))
            {
                // With no calendar id, the event is stored through PutDataEvent using only the
                // uid. The "events" route binds no uid, so uid is null there.
                return _calDavLocalService.PutDataEvent(uid, Request, CurrentUser);
            }

            return _calDavLocalService.PutData(id, uid, Request, CurrentUser);
        }

        [Route ("{id}"), Route("{id}/{uid}"), Route("events/{id}"), Route("events/{id}/{uid}")]
        [AcceptVerbs ("MKCALENDAR")]
        [ApiExplorerSettings(IgnoreApi = true)]
        public async Task<IActionResult> MkCalendar(string id, string uid = null)
        {
            var result = _calDavLocalService.GetActionResult(CurrentUser);
            if (result != null) return result;
            // When the service disallows calendar creation, the request gets 501 and MakeCalendar
            // is never called.
            if (_calDavLocalService.DisallowMakeCalendar)
            {
                return NotImplemented();

            }
            result = _calDavLocalService.MakeCalendar(id, Request, CurrentUser);
            return result;
        }

        /// <summary>
        /// This method dispatches on the HTTP method in one place; a GET of an event comes here.
        /// </summary>
        [HttpGet, Route("{id}/{uid}"), Route("events/{id}/{uid}")]
        [ApiExplorerSettings(IgnoreApi = true)]
        public ActionResult Index(string id, string uid)
        {
            var user = CurrentUser;
            var result = _calDavLocalService.GetActionResult(user);
            if (result != null)
            {
                return result;
            }
            // The method name is upper-cased before the switch, so a lower-case verb still matches
            // its case.
            switch (Request.Method.ToUpper())
            {
                case "OPTIONS":
                    {

                        return _calDavLocalService.OptionsData(Request, user);

                    }

                case "PROPFIND":
                    {
                        return _calDavLocalService.PropFindData(id, Request, user);
                    }

                case "REPORT":
                    {
                        return _calDavLocalService.ReportData(id, Request, user);
                    }

                case "DELETE":
                    {
                        return _calDavLocalService.DeleteData(id, uid, user, Request.GetApiContext());
                    }


                case "PUT":
                    {
                        return  _calDavLocalService.PutData(id, uid, Request, user);
                    }

                case "MKCALENDAR":
                    {
                        if (_calDavLocalService.DisallowMakeCalendar)
                        {
                            return NotImplemented();
                        }

                        result = _calDavLocalService.MakeCalendar(id, Request, user);
                        return result;
                    }


                case "GET":
                    {
                        // The service receives the Response object itself, along with the calendar
                        // and event ids.
                        return _calDavLocalService .Get(id, uid, Response, user);
                    }

                // Any verb not listed above gets 501 through NotImplemented.
                default: return NotImplemented();
            }



        }

        /// <summary>
        /// NonAction stops MVC from routing requests to this public helper. It returns a bare
        /// CalDavResult with status 501 and no content.
        /// </summary>
        [NonAction]
        public ActionResult NotImplemented()
        {
            return new CalDavResult { Status = HttpStatusCode.NotImplemented };
        }

        internal Stream Stream { get; set; }
    }
}
