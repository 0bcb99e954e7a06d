/*
 * Returns the time zone list to authenticated callers: the only GET, on the controller's root
 * route, passes along whatever the calendar service's GetTimeZones returns, wrapped in a 200
 * response.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using TORTELIO.Storage.Server.Api.Host.Common;
using TORTELIO.Storage.Server.Services.Events;

namespace TORTELIO.Storage.Server.Api.Host.Controllers
{
	[Authorize]
	[Route("api/v1/[controller]")]
	public class TimezoneController : BaseController
	{
		private readonly ICalendarService _calendarService;

		public TimezoneController(ICalendarService calendarService)
		{
			_calendarService = calendarService;
		}

		/// <summary>
		/// Timezones
		/// </summary>
		/// <remarks>Returns timezones</remarks>
		[HttpGet]
		[Route("")]
		public IActionResult GetTimezones()
		{
			return Ok(_calendarService.GetTimeZones());
		}
	}
}
