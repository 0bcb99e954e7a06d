/*
 * Answers health and liveness/readiness probes with a fixed UP status and info requests with an
 * empty JSON object, without checking any dependency.
 */
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;

namespace TORTELIO.Pages.Api.Host.Controllers
{
	[ApiController]
	public sealed class ActuatorController : ControllerBase
	{
		[HttpGet("actuator/health"), HttpGet("actuator/health/liveness"), HttpGet("actuator/health/readiness")]
		public IActionResult Health() => Ok(new JObject { ["status"] = "UP" });

		[HttpGet("actuator/info")]
		public IActionResult Info() => Ok(new JObject());
	}
}
