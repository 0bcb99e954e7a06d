/*
 * Adds, removes and lists the current user's favorite pages. Every action runs through Guarded,
 * which checks the per-user rate limit first and turns service exceptions into error bodies. The
 * page ID comes from the request body on add and from the route on remove; the listings may be
 * narrowed to one workspace.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using TORTELIO.Pages.Api.Host.Infrastructure;
using TORTELIO.Pages.Service.Common;
using TORTELIO.Pages.Service.Exceptions;
using TORTELIO.Pages.Service.Pages;

namespace TORTELIO.Pages.Api.Host.Controllers
{
	[RequireUserRole, Route("v1/favorites")]
	public sealed class FavoriteController : RateLimitedControllerBase
	{
		const string ProcessingError = "An error occurred while processing the request.";
		readonly IPageFavoriteService _favorites;
		readonly ILogger<FavoriteController> _logger;

		public FavoriteController(IRateLimiter rateLimiter, IPageFavoriteService favorites, ILogger<FavoriteController> logger)
			: base(rateLimiter)
		{
			_favorites = favorites;
			_logger = logger;
		}

		[HttpPost]
		public Task<IActionResult> Add([FromBody] Dictionary<string, string>? request, CancellationToken cancellationToken) => Guarded(async () =>
		{
			// The body is read as a plain string map, so a missing body, a missing "pageId" key or
			// an empty value all lead to the 400 with ERR28.
			string? pageId = request != null && request.TryGetValue("pageId", out var v) ? v : null;
			if (string.IsNullOrEmpty(pageId)) return BadRequest(new ApiErrorResponse("Page ID cannot be empty", "ERR28"));
			// Guid.Parse throws on a malformed ID, and Guarded turns that into a 500 with ERR61,
			// unlike ByWorkspace, which checks the format with TryParse and answers 400.
			await _favorites.AddLegacyAsync(Guid.Parse(pageId!), CurrentUser.Id, cancellationToken).ConfigureAwait(false);
			return NoContent();
		});

		[HttpDelete("{pageId}")]
		public Task<IActionResult> Remove(string pageId, CancellationToken cancellationToken) => Guarded(async () =>
		{
			await _favorites.RemoveLegacyAsync(Guid.Parse(pageId), CurrentUser.Id, cancellationToken).ConfigureAwait(false);
			return NoContent();
		});

		[HttpGet("workspace/{workspaceId}")]
		public Task<IActionResult> ByWorkspace(string workspaceId, CancellationToken cancellationToken) => Guarded(async () =>
		{
			if (!Guid.TryParse(workspaceId, out var wsId))
				return BadRequest(new ApiErrorResponse("Invalid workspace ID format", "ERR36"));
			var result = await _favorites.ListAsync(CurrentUser.Id, wsId, cancellationToken).ConfigureAwait(false);
			return Ok(result);
		});

		[HttpGet]
		public Task<IActionResult> List(CancellationToken cancellationToken) => Guarded(async () =>
		{
			var result = await _favorites.ListAsync(CurrentUser.Id, null, cancellationToken).ConfigureAwait(false);
			return Ok(result);
		});

		/// <summary>
		/// The rate-limit check sits inside the try, so it gets the same error handling as the
		/// action. A PagesApiException keeps its own status and message, and its code ERR73 is
		/// reported as ERR35. Any other exception is logged and becomes a 500 with ERR61.
		/// OperationCanceledException is not caught, so a cancelled request propagates instead of
		/// being logged as an error.
		/// </summary>
		async Task<IActionResult> Guarded(Func<Task<IActionResult>> action)
		{
			try
			{
				if (IsRateLimited()) return TooManyRequests();
				return await action().ConfigureAwait(false);
			}
			catch (PagesApiException ex)
			{
				string code = ex.Code == "ERR73" ? "ERR35" : ex.Code;
				return StatusCode(ex.Status, new ApiErrorResponse(ex.Message, code));
			}
			catch (Exception ex) when (!(ex is OperationCanceledException))
			{
				_logger.LogError(ex, "Ошибка обработки запроса к избранному");
				return StatusCode(500, new ApiErrorResponse(ProcessingError, "ERR61"));
			}
		}
	}
}
