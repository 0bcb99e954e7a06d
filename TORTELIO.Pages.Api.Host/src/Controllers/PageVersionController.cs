/*
 * Serves page versions under v1/pages/{pageId}/versions, so every action receives the page id from
 * the route, and most also receive a version id. Each action checks the rate limiter first and
 * returns TooManyRequests when limited. It then calls IPageVersionService with the page id and
 * CurrentUser.Id. List, Get and Restore return the service data with 200, Copy answers 201 with
 * the new page id as a string, and Delete answers 204 with no body. All actions share the error
 * code ERR_VERSIONS and differ only in message.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using TORTELIO.Pages.Api.Host.Infrastructure;
using TORTELIO.Pages.Service.Common;
using TORTELIO.Pages.Service.Pages;

namespace TORTELIO.Pages.Api.Host.Controllers
{
    [RequireUserRole]
    [Route("v1/pages/{pageId:guid}/versions")]
    public sealed class PageVersionController : RateLimitedControllerBase {
        readonly IPageVersionService _versions;

        /// <summary>
        /// Конструктор контроллера
        /// </summary>
        public PageVersionController (IRateLimiter rateLimiter, IPageVersionService versions) : base(rateLimiter) {
            // The service is stored as given, and the rate limiter goes to the base class.
            _versions = versions;
        }

        /// Список версий страницы с пагинацией.
        [HttpGet]
        [UnexpectedApiError ("Failed to load versions", "ERR_VERSIONS")]
        public async Task<IActionResult> List (Guid pageId, int offset = 0, int limit = 20, CancellationToken cancellationToken = default)
        {
            if (IsRateLimited ())
                return TooManyRequests ();

            // offset and limit default to 0 and 20 and are passed without any bounds check here.
            var data = await _versions.ListAsync (pageId, offset, limit, CurrentUser.Id, cancellationToken).ConfigureAwait (false);
            return Ok (data);
        }

        /// Версия страницы по идентификатору.
        [HttpGet("{versionId:guid}")]
        [UnexpectedApiError ("Failed to load version", "ERR_VERSIONS")]
        public async Task<IActionResult> Get (Guid pageId, Guid versionId, CancellationToken cancellationToken)
        {
            if (IsRateLimited ())
                return TooManyRequests ();

            // The service receives the page id along with the version id, not the version id
            // alone.
            var data = await _versions.GetAsync (pageId, versionId, CurrentUser.Id, cancellationToken).ConfigureAwait (false);
            return Ok (data);
        }

        /// Вернуть страницу в состояние выбранной версии.
        [HttpPost("{versionId:guid}/restore")]
        [UnexpectedApiError ("Failed to restore version", "ERR_VERSIONS")]
        public async Task<IActionResult> Restore (Guid pageId, Guid versionId, CancellationToken cancellationToken)
        {
            if (IsRateLimited ())
                return TooManyRequests ();

            // Restore changes the existing page and returns the service result with 200. Copy
            // below creates a new page instead.
            var data = await _versions.RestoreAsync (pageId, versionId, CurrentUser.Id, cancellationToken).ConfigureAwait (false);
            return Ok (data);
        }

        /// Создать новую страницу из выбранной версии.
        [HttpPost("{versionId:guid}/copy")]
        [UnexpectedApiError ("Failed to copy version", "ERR_VERSIONS")]
        public async Task<IActionResult> Copy (Guid pageId, Guid versionId, CancellationToken cancellationToken)
        {
            if (IsRateLimited ())
                return TooManyRequests ();

            // The new page id comes back as a string in a value property with 201, the same shape
            // as PageLifecycleController.Duplicate.
            var newPageId = await _versions.CopyAsync (pageId, versionId, CurrentUser.Id, cancellationToken).ConfigureAwait (false);
            return StatusCode (StatusCodes.Status201Created, new { value = newPageId.ToString () });
        }

        /// Удалить одну версию.
        [HttpDelete("{versionId:guid}")]
        [UnexpectedApiError ("Failed to delete version", "ERR_VERSIONS")]
        public async Task<IActionResult> Delete (Guid pageId, Guid versionId, CancellationToken cancellationToken)
        {
            if (IsRateLimited ())
                return TooManyRequests ();

            await _versions.DeleteAsync (pageId, versionId, CurrentUser.Id, cancellationToken).ConfigureAwait (false);
            // Answers 204 with no body, since the service call returns nothing to pass back.
            return NoContent();
        }
    }
}
