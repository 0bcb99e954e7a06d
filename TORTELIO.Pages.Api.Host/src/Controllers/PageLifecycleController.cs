/*
 * Exposes page lifecycle operations under v1/pages: trash, permanent delete, restore, archive and
 * unarchive, delete from archive, duplicate, move and PIN setting. Every action first calls
 * IsRateLimited and, when it reports true, returns TooManyRequests before the service is touched.
 * Otherwise it passes the page id and CurrentUser.Id to IPageLifecycleService, writes an
 * information log that holds identifiers only, and replies through Success with a message and
 * code. Duplicate is the exception and answers 201 with the new id. The log line comes after the
 * awaited service call, so a call that throws never reaches the log or the success reply.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using TORTELIO.Pages.Api.Host.Infrastructure;
using TORTELIO.Pages.Service.Common;
using TORTELIO.Pages.Service.Pages;

namespace TORTELIO.Pages.Api.Host.Controllers
{
    /// <summary>
    /// Удаление, архивирование, восстановление, дублирование, перемещение страниц и задание PIN-кода — контракт совместим с .NET Framework 4.8.
    /// </summary>
    [RequireUserRole]
    [Route("v1/pages")]
    public sealed class PageLifecycleController : RateLimitedControllerBase {
        /// <summary>Обобщённое сообщение об ошибке — внутренности Message не раскрываются клиенту (CWE-209).</summary>
        private const string ProcessingError = "An error occurred while processing the request.";

        /// <summary>
        /// Service that performs every state change. The controller keeps no page state of its own
        /// and only turns HTTP input into calls on this service.
        /// </summary>
        readonly IPageLifecycleService _lifecycle;
        readonly ILogger<PageLifecycleController> _logger;

        /// <summary>
        /// Удаление, архивирование, восстановление, дублирование, перемещение страниц и задание PIN-кода — контракт совместим с .NET Framework 4.8.
        /// </summary>
        public PageLifecycleController (IRateLimiter rateLimiter, IPageLifecycleService lifecycle, ILogger<PageLifecycleController> logger) : base(rateLimiter)
        {
            // Dependencies are stored as given. The rate limiter goes to the base class, which
            // owns the IsRateLimited check at the top of each action.
            _lifecycle = lifecycle;
            _logger = logger;
        }

        /// <summary>
        /// Флаг ispermanent=false — перемещение в корзину,
        /// true — полное удаление страницы.
        /// </summary>
        [HttpDelete("{pageId:guid}")]
        [UnexpectedApiError("Failed to delete page", "ERR_DELETE")]
        public async Task<IActionResult> Delete (Guid pageId, bool ispermanent = false, CancellationToken cancellationToken = default)
        {
            // The limit check comes before any service call, so a limited request changes nothing.
            if (IsRateLimited ())
                return TooManyRequests ();

            // ispermanent comes from the query and defaults to false, so a plain DELETE on the
            // page id only moves the page to trash. Only ispermanent=true routes to
            // DeletePermanentlyAsync.
            if (ispermanent)
                await _lifecycle.DeletePermanentlyAsync (pageId, CurrentUser.Id, cancellationToken).ConfigureAwait (false);
            else
                await _lifecycle.TrashAsync (pageId, CurrentUser.Id, cancellationToken).ConfigureAwait (false);

            // Лог: uid и pageId — только идентификаторы, CWE-532 не нарушается.
            _logger.LogInformation ("PAGES.DELETE uid={UserId} pageId={PageId} permanent={Permanent}", CurrentUser.Id, pageId, ispermanent);

            // The message text follows the same flag, while the code is SUCCESS_DELETE in both
            // cases.
            return Success (ispermanent ? "Page deleted permanently" : "Page moved to trash", "SUCCESS_DELETE");
        }

        /// <summary>
        /// Перемещение страницы в корзину.
        /// </summary>
        [HttpDelete("{pageId:guid}/soft")]
        [UnexpectedApiError("Failed to delete page", "ERR_DELETE")]
        public async Task<IActionResult> SoftDelete (Guid pageId, CancellationToken cancellationToken)
        {
            if (IsRateLimited ())
                return TooManyRequests ();

            // Same TrashAsync call as Delete with ispermanent=false, reached through a separate
            // route that ends in /soft.
            await _lifecycle.TrashAsync (pageId, CurrentUser.Id, cancellationToken).ConfigureAwait (false);

            _logger.LogInformation ("PAGES.SOFT_DELETE uid={UserId} pageId={PageId}", CurrentUser.Id, pageId);

            return Success ("Page moved to trash", "SUCCESS_DELETE");
        }

        /// <summary>
        /// Восстановить страницу из корзины
        /// </summary>
        [HttpPatch("{pageId:guid}/restore")]
        [UnexpectedApiError("Failed to restore page", "ERR_RESTORE")]
        public async Task<IActionResult> Restore (Guid pageId, CancellationToken cancellationToken)
        {
            if (IsRateLimited ())
                return TooManyRequests ();

            // Undoes trashing only. Pages in the archive come back through the /archive/restore
            // route and UnarchiveAsync.
            await _lifecycle.RestoreAsync (pageId, CurrentUser.Id, cancellationToken).ConfigureAwait (false);

            _logger.LogInformation ("PAGES.RESTORE uid={UserId} pageId={PageId}", CurrentUser.Id, pageId);

            return Success ("Page restored", "SUCCESS_RESTORE");
        }

        /// <summary>
        /// Архивировать страницу
        /// </summary>
        [HttpPatch("{pageId:guid}/archive")]
        [UnexpectedApiError("Failed to archive page", "ERR_ARCHIVE")]
        public async Task<IActionResult> Archive (Guid pageId, CancellationToken cancellationToken)
        {
            if (IsRateLimited ())
                return TooManyRequests ();

            // Archiving is a separate state from trash, with its own service method and its own
            // way back in Unarchive.
            await _lifecycle.ArchiveAsync (pageId, CurrentUser.Id, cancellationToken).ConfigureAwait (false);

            _logger.LogInformation ("PAGES.ARCHIVE uid={UserId} pageId={PageId}", CurrentUser.Id, pageId);

            return Success ("Page archived", "SUCCESS_ARCHIVE");
        }

        /// <summary>
        /// Восстановить страницу из архива
        /// </summary>
        [HttpPatch("{pageId:guid}/archive/restore")]
        [UnexpectedApiError("Failed to restore page from archive", "ERR_ARCHIVE")]
        public async Task<IActionResult> Unarchive (Guid pageId, CancellationToken cancellationToken)
        {
            if (IsRateLimited ())
                return TooManyRequests ();

            // The error code ERR_ARCHIVE is shared with Archive, while the success code
            // SUCCESS_UNARCHIVE is distinct.
            await _lifecycle.UnarchiveAsync (pageId, CurrentUser.Id, cancellationToken).ConfigureAwait (false);

            _logger.LogInformation ("PAGES.UNARCHIVE uid={UserId} pageId={PageId}", CurrentUser.Id, pageId);

            return Success ("Page restored from archive", "SUCCESS_UNARCHIVE");
        }

        /// <summary>
        /// Окончательное удаление страницы, находящейся в архиве
        /// </summary>
        [HttpDelete("{pageId:guid}/archive/permanent")]
        [UnexpectedApiError("Failed to delete page", "ERR_DELETE")]
        public async Task<IActionResult> DeleteArchived (Guid pageId, CancellationToken cancellationToken)
        {
            if (IsRateLimited ())
                return TooManyRequests ();

            // Calls a separate service method from DeletePermanentlyAsync, although the reply text
            // and code match Delete with ispermanent=true.
            await _lifecycle.DeleteArchivedPermanentlyAsync (pageId, CurrentUser.Id, cancellationToken).ConfigureAwait (false);

            _logger.LogInformation ("PAGES.ARCHIVE_DELETE uid={UserId} pageId={PageId}", CurrentUser.Id, pageId);

            return Success ("Page deleted permanently", "SUCCESS_DELETE");
        }

        /// <summary>
        /// Дублировать страницу
        /// </summary>
        [HttpPost("{pageId:guid}/duplicate")]
        [UnexpectedApiError("Failed to duplicate page", "ERR_DUPLICATE")]
        public async Task<IActionResult> Duplicate (Guid pageId, CancellationToken cancellationToken)
        {
            if (IsRateLimited ())
                return TooManyRequests ();

            // The service returns the id of the copy, which is logged next to the source id.
            var newPageId = await _lifecycle.DuplicateAsync (pageId, CurrentUser.Id, cancellationToken).ConfigureAwait (false);

            _logger.LogInformation ("PAGES.DUPLICATE uid={UserId} pageId={PageId} copyId={CopyId}", CurrentUser.Id, pageId, newPageId);

            // Replies 201 with an object whose value is the new id as a string, not with the
            // Success envelope. PageVersionController.Copy uses the same shape.
            return StatusCode (201, new
            {
                value = newPageId.ToString ()
            });
        }

        /// <summary>
        /// Переместить страницу (новый parentId/order)
        /// </summary>
        [HttpPatch("{pageId:guid}/move")]
        [UnexpectedApiError("Failed to move page", "ERR_MOVE")]
        public async Task<IActionResult> Move (Guid pageId, [FromBody] JObject body, CancellationToken cancellationToken)
        {
            if (IsRateLimited ())
                return TooManyRequests ();

            // Legacy body: { parentId?: string | null, order?: number }.
            // Отсутствующий ключ parentId и значение null одинаково дают parentId = null.
            var parentToken = body? ["parentId"];
            // Any token other than a missing one or null is passed as its ToString text. A JSON
            // string therefore arrives without quotes, and a number such as 5 arrives as "5".
            string? parentId = (parentToken is null || parentToken.Type == JTokenType.Null) ? null : parentToken.ToString ();

            var orderToken = body? ["order"];
            // Only numeric tokens count. The value is read as a double and cast to int, which
            // truncates toward zero, so 2.9 becomes 2 and -1.5 becomes -1. A string such as "3", a
            // missing key or a null body gives null.
            int? order = orderToken?.Type is JTokenType.Integer or JTokenType.Float
                ? (int) orderToken.Value<double> ()
                : null;

            // parentId and order may each be null and are passed unchanged. What null means for
            // placement is left to MoveAsync.
            await _lifecycle.MoveAsync (pageId, parentId, order, CurrentUser.Id, cancellationToken).ConfigureAwait (false);

            _logger.LogInformation ("PAGES.MOVE uid={UserId} pageId={PageId} parentId={ParentId} order={Order}", CurrentUser.Id, pageId, parentId, order);

            return Success ("Page moved", "SUCCESS_MOVE");
        }

        /// <summary>
        /// Задать/сбросить PIN-код страницы
        /// </summary>
        [HttpPost("{pageId:guid}/set-pin")]
        [UnexpectedApiError("Failed to set PIN", "ERR_PIN")]
        public async Task<IActionResult> SetPin (Guid pageId, string? pin, CancellationToken cancellationToken)
        {
            if (IsRateLimited ())
                return TooManyRequests ();

            // pin is passed as bound, null included, with no format check in this controller.
            await _lifecycle.SetPinAsync (pageId, pin, CurrentUser.Id, cancellationToken).ConfigureAwait (false);

            // The PIN value is left out of the log. Only the user and page ids are written.
            _logger.LogInformation ("PAGES.SET_PIN uid={UserId} pageId={PageId}", CurrentUser.Id, pageId);

            return Success ("PIN saved", "SUCCESS_PIN");
        }
    }
}
