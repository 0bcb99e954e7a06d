/*
 * Gives controllers a rate-limit check keyed by the current user's ID, formatted with the
 * invariant culture, plus helpers for a 429 body with ERR888.
 */
using System.Globalization;
using Microsoft.AspNetCore.Mvc;
using TORTELIO.Pages.Service.Common;

namespace TORTELIO.Pages.Api.Host.Infrastructure
{
	/// <summary>Управляемая действиями оболочка лимита с тем же форматом ошибки, что и <see cref="PagesExceptionFilter"/>.</summary>
	public abstract class RateLimitedControllerBase : PagesControllerBase
	{
		readonly IRateLimiter _rateLimiter;
		protected RateLimitedControllerBase(IRateLimiter rateLimiter) => _rateLimiter = rateLimiter;

		protected bool IsRateLimited() => _rateLimiter.IsRateLimited(CurrentUser.Id.ToString(CultureInfo.InvariantCulture));

		protected ObjectResult TooManyRequests(string message = "Rate limit exceeded") =>
			StatusCode(429, new ApiErrorResponse(message, "ERR888"));

		/// <summary>
		/// Success reuses the error-response shape with its flag set to true, so success and error
		/// bodies share one format.
		/// </summary>
		protected OkObjectResult Success(string message, string code) => Ok(new ApiErrorResponse(true, message, code));
	}
}
