/*
 * Serves page sharing under v1/pages: searching users to share with, granting, updating and
 * revoking a user's role, listing members, listing and leaving pages shared with the current user,
 * and switching a page between public and private. Each action checks the rate limiter first and
 * returns TooManyRequests when limited. It then calls IPageSharingService or
 * IPagePublicationService with CurrentUser.Id as the acting user. Role changes wrap the service's
 * own message in ApiResponse, while reads return the service data directly. SharedWithMe handles
 * its own errors in a try block instead of carrying UnexpectedApiError.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.Extensions.Logging;
using TORTELIO.Pages.Api.Host.Infrastructure;
using TORTELIO.Pages.Service.Common;
using TORTELIO.Pages.Service.Pages;
using TORTELIO.Pages.Service.Pages.Models;

namespace TORTELIO.Pages.Api.Host.Controllers
{
    /// <summary>
    /// Поиск пользователей для шаринга, выдача/отзыв ролей, список участников и переключение публичного режима
    /// страницы — контракт совместим с .NET Framework 4.8 старым api (ключ include_children).
    /// </summary>
    [RequireUserRole]
    [Route("v1/pages")]
    public sealed class PageSharingController : RateLimitedControllerBase {
        /// <summary>Обобщённое сообщение об ошибке — внутренности Message не раскрываются клиенту (CWE-209).</summary>
        private const string ProcessingError = "An error occurred while processing the request.";

        readonly IPageSharingService _sharing;
        /// <summary>
        /// Publication service, used only by SetPublic.
        /// </summary>
        readonly IPagePublicationService _publication;
        /// <summary>
        /// Language resolver, used only by SetPublic and only when a page is being made public.
        /// </summary>
        readonly SettingsLanguageResolver _language;
        readonly ILogger<PageSharingController> _logger;

        /// <summary>
        /// Поиск пользователей для шаринга, выдача/отзыв ролей, список участников и переключение
        /// публичного режима страницы — контракт совместим с .NET Framework 4.8
        /// старым api (ключ include_children).
        /// </summary>
        public PageSharingController (
            IRateLimiter rateLimiter,
            IPageSharingService sharing,
            IPagePublicationService publication,
            SettingsLanguageResolver language,
            ILogger<PageSharingController> logger) : base(rateLimiter)
        {
            // Dependencies are stored as given. The rate limiter goes to the base class.
            _sharing = sharing;
            _publication = publication;
            _language = language;
            _logger = logger;
        }

        /// <summary>
        /// Поиск пользователей для выдачи доступа к странице.
        /// </summary>
        [HttpGet("{pageId:guid}/share/users")]
        [UnexpectedApiError("Failed to search users", "ERR_SEARCH")]
        public async Task<IActionResult> SearchUsers (Guid pageId, string? q = "", int offset = 0, int limit = 20, CancellationToken cancellationToken = default)
        {
            if (IsRateLimited ())
                return TooManyRequests ();

            // q, offset and limit are passed as received. q defaults to an empty string but may be
            // null, offset defaults to 0 and limit to 20, and none is clamped here.
            var data = await _sharing.SearchUsersAsync (pageId, q, offset, limit, CurrentUser.Id, cancellationToken).ConfigureAwait (false);
            return Ok (data);
        }

        /// <summary>
        /// Выдать пользователю доступ к странице. Пустое тело запроса допускается.
        /// </summary>
        [HttpPost("{pageId:guid}/share/grant")]
        [UnexpectedApiError("Failed to grant", "ERR_GRANT")]
        public async Task<IActionResult> Grant (Guid pageId, [FromBody(EmptyBodyBehavior = EmptyBodyBehavior.Allow)] GrantRoleRequest body, CancellationToken cancellationToken)
        {
            if (IsRateLimited ())
                return TooManyRequests ();

            // Because EmptyBodyBehavior.Allow lets a request without a body reach this line, body
            // may be null and is passed on as such.
            var message = await _sharing.GrantRoleAsync (pageId, body, CurrentUser.Id, cancellationToken).ConfigureAwait (false);
            // The message in the response comes from the service, not from this controller.
            return Ok (new ApiResponse (true, message));
        }

        /// <summary>
        /// Отозвать доступ по userId.
        /// </summary>
        [HttpDelete("{pageId:guid}/share/users/{userId:long}")]
        [UnexpectedApiError("Failed to revoke", "ERR_REVOKE")]
        public async Task<IActionResult> Revoke (Guid pageId, long userId, CancellationToken cancellationToken)
        {
            if (IsRateLimited ())
                return TooManyRequests ();

            // userId is the target user taken from the route and constrained to long.
            // CurrentUser.Id is the user making the change.
            var message = await _sharing.RevokeRoleAsync (pageId, userId, CurrentUser.Id, cancellationToken).ConfigureAwait (false);
            return Ok (new ApiResponse (true, message));
        }

        /// <summary>
        /// Список участников страницы.
        /// </summary>
        [HttpGet("{pageId:guid}/share/members")]
        [UnexpectedApiError("Failed to list members", "ERR_MEMBERS")]
        public async Task<IActionResult> Members (Guid pageId, CancellationToken cancellationToken)
        {
            if (IsRateLimited ())
                return TooManyRequests ();

            var members = await _sharing.ListMembersAsync (pageId, CurrentUser.Id, cancellationToken).ConfigureAwait (false);
            return Ok (members);
        }

        /// <summary>
        /// Изменить роль пользователя в шаринге страницы. Пустое тело запроса допускается.
        /// </summary>
        [HttpPatch("{pageId:guid}/share/users/{userId:long}")]
        [UnexpectedApiError("Failed to update role", "ERR_PATCH")]
        public async Task<IActionResult> UpdateRole (Guid pageId, long userId, [FromBody(EmptyBodyBehavior = EmptyBodyBehavior.Allow)] UpdateRoleRequest body, CancellationToken cancellationToken)
        {
            if (IsRateLimited ())
                return TooManyRequests ();

            // As with Grant, an empty body is accepted, so body may be null when passed on.
            var message = await _sharing.UpdateRoleAsync (pageId, userId, body, CurrentUser.Id, cancellationToken).ConfigureAwait (false);
            return Ok (new ApiResponse (true, message));
        }

        /// <summary>
        /// «Расшарено мне» — REST GET /v1/pages/me/shared.
        /// </summary>
        [HttpGet("me/shared")]
        public async Task<IActionResult> SharedWithMe (Guid? workspaceId = null, string? q = "", int offset = 0, int limit = 20, bool includeArchived = false, CancellationToken cancellationToken = default)
        {
            // The rate-limit check sits inside the try, so the same catch covers it.
            try {
                if (IsRateLimited ())
                    return TooManyRequests ();

                // workspaceId is optional and reaches the service as null when absent.
                // includeArchived defaults to false, and paging defaults to offset 0 and limit 20.
                var data = await _sharing.ListSharedPagesAsync (CurrentUser.Id, workspaceId, q, offset, limit, includeArchived, cancellationToken).ConfigureAwait (false);
                return Ok (data);
            }
            catch (Exception exception) when (exception is not OperationCanceledException) {
                _logger.LogError (exception, "Не удалось получить расшаренные страницы");
                // The client gets a fixed message and code, and the exception itself goes only to
                // the log.
                return StatusCode (StatusCodes.Status500InternalServerError, new ApiErrorResponse ("Failed to load shared pages", "ERR_SHARED"));
            }
        }

        /// <summary>
        /// Убрать расшаренную страницу из своего списка.
        /// </summary>
        [HttpDelete("me/shared/{pageId:guid}")]
        [UnexpectedApiError("Failed to remove", "ERR_LEAVE")]
        public async Task<IActionResult> Leave (Guid pageId, CancellationToken cancellationToken)
        {
            if (IsRateLimited ())
                return TooManyRequests ();

            // The request names only the page. The user whose list changes is always CurrentUser.
            await _sharing.LeaveSharedPageAsync (pageId, CurrentUser.Id, cancellationToken).ConfigureAwait (false);
            return Ok (new ApiResponse (true, "Removed from your space"));
        }

        /// <summary>
        /// Сделать страницу публичной или вернуть закрытый режим
        /// (query-параметры isPublic и includeChildren, нет тела JSON).
        /// Язык определяется только при включении публичного режима.
        /// </summary>
        [HttpPatch("{pageId:guid}/public")]
        [UnexpectedApiError("An error occurred while processing the request.", "ERR92")]
        public async Task<IActionResult> SetPublic (Guid pageId, [FromQuery, BindRequired] bool isPublic, [FromQuery, BindRequired] bool includeChildren, CancellationToken cancellationToken)
        {
            if (IsRateLimited ())
                return TooManyRequests ();

            var language = isPublic ? await _language.ResolveAsync (HttpContext, cancellationToken).ConfigureAwait (false) : null;
            // isPublic and includeChildren are marked BindRequired, so a missing query value
            // becomes a model-binding error instead of silently defaulting to false. Both are
            // passed on unchanged together with the language, which is null whenever isPublic is
            // false.
            await _publication.SetPublicAsync (pageId, isPublic, includeChildren, language, CurrentUser.Id, cancellationToken).ConfigureAwait (false);

            return Success ("Page visibility updated", "SUCCESS");
        }
    }
}
