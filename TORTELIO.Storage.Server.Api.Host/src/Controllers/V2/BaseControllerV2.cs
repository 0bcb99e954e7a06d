/*
 * Wraps the payloads of Ok and BadRequest in an ApiResponse with a matching ApiStatusCode, so V2
 * clients get a single envelope shape. The disabled variant keeps the envelope but replaces every
 * payload with an empty string.
 */
using TORTELIO.Storage.Server.Api.Host.Common;
using TORTELIO.Storage.Server.Common;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Common.Consts;

namespace TORTELIO.Storage.Server.Api.Host.Controllers.V2
{
	public class BaseControllerV2 : BaseController
	{
		public override OkObjectResult Ok(object value)
		{
			return new OkObjectResult(new ApiResponse(value, ApiStatusCode.Okay));
		}

		/// <summary>
		/// NonAction stops MVC from exposing this public parameterless method as a routable action.
		/// </summary>
		[NonAction]
		public OkObjectResult Ok()
		{
			return new OkObjectResult(new ApiResponse(null, ApiStatusCode.Okay));
		}

		public override BadRequestObjectResult BadRequest(object error)
		{
			return new BadRequestObjectResult(new ApiResponse(error, ApiStatusCode.BadRequest));
		}
	}

	public class BaseControllerV2Disabled : BaseControllerV2
	{
		public override OkObjectResult Ok(object value)
		{
			// The caller's value is discarded, so a disabled controller still answers 200 but
			// reveals no data.
			return base.Ok(string.Empty);
		}

		public override BadRequestObjectResult BadRequest(object error)
		{
			return new BadRequestObjectResult(new ApiResponse(string.Empty, ApiStatusCode.BadRequest));
		}
	}
}
