/*
 * Reports, without authentication, the name and version of the assembly running this code,
 * together with a fixed customer label.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Microsoft.Net.Http.Headers;
using TORTELIO.Storage.Server.Api.Host.Common;
using TORTELIO.Storage.Server.Api.Host.Services;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Api.Host;
using System.Reflection;

namespace TORTELIO.Storage.Server.Api.Host.Controllers
{
	[Route("api/v1/[controller]")]
	public class VersionController : BaseController
	{
		public VersionController()
		{
		}

		[AllowAnonymous]
		[HttpGet]
		public IActionResult Get()
		{
			// GetExecutingAssembly resolves to the assembly that contains this controller, so the
			// version reported is that assembly's own.
			var assembly = Assembly.GetExecutingAssembly();
			var name = assembly.GetName();
			var version = name.Version;
			return Ok(new { version, name = name.Name, customer = "TORTELIO-Office" });
		}
	}
}
