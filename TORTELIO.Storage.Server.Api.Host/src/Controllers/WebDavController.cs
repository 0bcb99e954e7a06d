/*
 * Exposes a WebDAV endpoint that maps OPTIONS, PUT, GET, DELETE and PROPFIND on any sub-path to
 * the WebDAV service. Every action first calls GetActionResult, which answers 401 with a Basic
 * challenge when no user is resolved, so the service is reached only with a known user. The
 * constructor reads the site URL from message settings. HOST, built from it, is passed to the
 * service calls that take a host. PROPFIND on a path containing ".well" is answered with a fixed
 * discovery document instead of a service result.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using TORTELIO.Storage.Server.Api.Host.Common;
using TORTELIO.Storage.Server.Api.Host.Extensions;
using TORTELIO.Storage.Server.Api.Host.Models;
using TORTELIO.Storage.Server.Api.Host.Services;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Api.Host.Controllers
{
	[ApiController]
	[Route("api/v1/[controller]")]
	public class WebDavController: BaseController
	{
		private readonly IWebDavService _webDavService;
		private readonly IMessageSettingsService _messageSettingsService;

		/// <summary>
		/// URL holds the SiteUrl setting, or its default when unset, and is read once for each
		/// controller instance.
		/// </summary>
		private string URL;
		private string HOST;

		public WebDavController(IWebDavService webDavService, IMessageSettingsService messageSettingsService)
		{
			_webDavService = webDavService;
			_messageSettingsService = messageSettingsService;

			URL = _messageSettingsService.GetDefault(MessageKeys.SiteUrl, MessageKeys.SiteUrlDefault);

			// HOST is the absolute base of this controller's own route and is handed to the
			// service calls that take a host.
			HOST = URL + "/api/v1/WebDav";
		}

		[HttpOptions]
		[Route("")]
		[Route("{*path}")]
		public IActionResult Options()
		{
			// An unauthenticated OPTIONS request gets the same 401 challenge as any other verb,
			// before any headers are written.
			var response = GetActionResult(CurrentUser);
			if (response != null)
				return response;

			// These headers advertise the WebDAV verbs and request headers clients may use, the
			// DAV compliance classes and which response headers browser scripts may read.
			Response.Headers.Add("Access-Control-Allow-Headers", "Overwrite, Destination, Content-Type, Depth, User-Agent, Translate, Range, Content-Range, Timeout, X-File-Size, X-Requested-With, If-Modified-Since, X-File-Name, Cache-Control, Location, Lock-Token, If");
			Response.Headers.Add("Access-Control-Allow-Methods", "ACL, CANCELUPLOAD, CHECKIN, CHECKOUT, COPY, DELETE, GET, HEAD, LOCK, MKCALENDAR, MKCOL, MOVE, OPTIONS, POST, PROPFIND, PROPPATCH, PUT, REPORT, SEARCH, UNCHECKOUT, UNLOCK, UPDATE, VERSION-CONTROL");
			Response.Headers.Add("Access-Control-Expose-Headers", "DAV, content-length, Allow");
			Response.Headers.Add("Allow", "COPY, DELETE, GET, HEAD, LOCK, MOVE, OPTIONS, POST, PROPFIND, PROPPATCH, PUT, REPORT, SEARCH, UNLOCK");
			Response.Headers.Add("DAV", "1, 2, 3, paging, resumable - upload");
			Response.Headers.Add("Public", "COPY, DELETE, GET, HEAD, LOCK, MOVE, OPTIONS, POST, PROPFIND, PROPPATCH, PUT, REPORT, SEARCH, UNLOCK");
			return Ok();
		}

		[HttpPut]
		[Route("")]
		[Route("{*path}")]
		public IActionResult Put(string path)
		{
			var response = GetActionResult(CurrentUser);
			if (response != null)
				return response;

			// The action is synchronous, so it waits on the async copy to buffer the whole request
			// body before the service receives it.
			var memoryStream = new MixedMemoryStream();
			Task task = Request.Body.CopyToAsync(memoryStream);
			task.Wait();

			return _webDavService.WriteFileData(path, CurrentUser, HOST, memoryStream);
		}

		[HttpGet]
		[Route("{*path}")]
		public IActionResult GetFile(string path)
		{
			var response = GetActionResult(CurrentUser);
			if (response != null)
				return response;

			return _webDavService.GetFileData(path, CurrentUser, HOST);
		}

		[HttpDelete]
		[Route("{*path}")]
		public IActionResult Delete(string path)
		{
			var response = GetActionResult(CurrentUser);
			if(response != null)
				return response;

			return _webDavService.Delete(path, CurrentUser);
		}

		[ApiExplorerSettings(IgnoreApi = true)]
		[AcceptVerbs("PROPFIND")]
		[Route("{*path}")]
		[Route("")]
		public IActionResult PropFind(string path)
		{
			var response = GetActionResult(CurrentUser);
			if(response != null)
				return response;

			// A null path, as on the empty route, skips this branch. Any path containing ".well"
			// gets a fixed document built from the WebDavUrl and ApiUrl settings.
			if (path!= null && path.Contains(".well"))
			{
				string webDavUrl = _messageSettingsService.GetDefault(MessageKeys.WebDavUrl, MessageKeys.WebDavUrlDefault);
				string apiUrl = _messageSettingsService.GetDefault(MessageKeys.ApiUrl, MessageKeys.ApiUrlDefault);
				string xml = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
										"<caldav xmlns=\"" + webDavUrl + "/ns/\">" +
										"  <response xmlns:cs=\"" + webDavUrl + "/\"/>" +
										"  <displayname>TORTELIO CalDAV Server</displayname>" +
										"  <productname>CalDAV TORTELIO Server</productname>" +
										"  <!-- Commonly used URIs -->" +
										"  <principaluri>" + apiUrl + "/v1/WebDav/</principaluri>" +
										"  <resourcetype/>" +
										"  <calendarobject/>" +
										"  <collection/>" +
										"  <multidayevent/>" +
										"    <!-- Optional URIs -->" +
										"  <calendarwellknown>" + apiUrl + "/v1/caldav/.well-known/calendars/</calendarwellknown>" +
										"   <!-- <aclwellknown>" + apiUrl + "/v1/webdav/.well-known/acl/</aclwellknown -->" +
										"  <timezone>Europe/Moscow</timezone>" +
										"  </caldav>";

				// The string is parsed into an XDocument, so a settings value that breaks the XML
				// makes Parse throw.
				return new WebDavResult
				{
						StatusCode = HttpStatusCode.MultiStatus,
						Content = System.Xml.Linq.XDocument.Parse(xml)
				};
			}
			// Other paths get the service's document for the item, and it is always returned with
			// status 207 Multi-Status.
			var xDocument = _webDavService.GetWebDavItem(path, CurrentUser, HOST);

			return new WebDavResult
			{
				StatusCode = HttpStatusCode.MultiStatus,
				Content = xDocument
			};
		}

		/// <summary>
		/// NonAction keeps this public method out of routing, so it runs only as a helper to the
		/// actions above.
		/// </summary>
		[NonAction]
		public WebDavResult GetActionResult(User user)
		{
			if (user == null)
			{
				string site_url = _messageSettingsService.GetDefault(MessageKeys.SiteUrl, MessageKeys.SiteUrlDefault);
				var auth = new System.Collections.Generic.Dictionary<string, string>();
				// The realm is just the host part of the site URL, without scheme, port or path.
				// The Uri constructor throws if the setting is not an absolute URL.
				auth.Add("WWW-Authenticate", "Basic realm=\"" + new Uri(site_url).Host + "\"");
				
				return new WebDavResult { StatusCode = HttpStatusCode.Unauthorized, Headers = auth};
			}

			// Null tells the calling action to go on handling the request.
			return null;
		}
	}
}
