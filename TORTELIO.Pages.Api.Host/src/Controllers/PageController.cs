/*
 * Serves the page REST endpoints under v1/pages for the signed-in user. Each request goes to one
 * of five page services (core pages, tree, trash, favorites, search), and the result becomes an
 * HTTP response. Search, Children, Trash, Favorites, Get, Content, Settings and the favorite add
 * and remove run through Guarded, which applies the rate limit and turns exceptions into error
 * bodies. Root, Create and the PATCH endpoints check the rate limit inline and carry an
 * UnexpectedApiError attribute instead. Every service call gets CurrentUser.Id. A Referer under
 * /site/ empties the root listing and switches child listing to the public site view.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using TORTELIO.Pages.Api.Host.Infrastructure;
using TORTELIO.Pages.Service.Common;
using TORTELIO.Pages.Service.Exceptions;
using TORTELIO.Pages.Service.Pages;
using TORTELIO.Pages.Service.Pages.Models;

namespace TORTELIO.Pages.Api.Host.Controllers
{
    /// <summary>
    /// Requires the user role on every action. The rate limiter handed to the base class backs
    /// IsRateLimited, which each action checks before calling a service.
    /// </summary>
    [RequireUserRole]
    [Route ("v1/pages")]
    public sealed class PageController : RateLimitedControllerBase
    {
        private readonly IPageService _pages;
        private readonly IPageTreeService _tree;
        private readonly IPageTrashService _trash;
        private readonly IPageFavoriteService _favorites;
        private readonly IPageSearchService _search;
        private readonly ILogger<PageController> _logger;


        /// <summary>
        /// Shared client-facing message for 500 responses. The error code passed next to it is what
        /// identifies the failing operation, both in the body and in the log.
        /// </summary>
        private const string ProcessingError = "An error occurred while processing the request.";

        public PageController(
            IRateLimiter rateLimiter,
            IPageService pages,
            IPageTreeService tree,
            IPageTrashService trash,
            IPageFavoriteService favorites,
            IPageSearchService search,
            ILogger<PageController> logger) : base (rateLimiter)
        {
            _pages = pages;
            _tree = tree;
            _trash = trash;
            _favorites = favorites;
            _search = search;
            _logger = logger;
        }

        /// <summary>
        /// Lists the user's root pages, or expands them into a tree or a flat list when asTree or
        /// flat is set. When both flags are true, asTree wins.
        /// </summary>
        [HttpGet ("root")]
        [UnexpectedApiError (ProcessingError, "ERR500")]
        public async Task<IActionResult> Root (
            int offset = 0,
            int limit = 50,
            bool asTree = false,
            bool flat = false,
            bool includeArchived = false,
            int expandDepth = 10,
            int expandLimit = 200,
            CancellationToken cancellationToken = default)
        {
            // A request coming from a public site page, one whose Referer contains /site/, gets an
            // empty array at once. This happens before the rate-limit check and without reading
            // CurrentUser.
            if (Request.Headers["Referer"].ToString () is { } referer && referer.Contains ("/site/", StringComparison.Ordinal))
                return Ok (System.Array.Empty<object> ());

            if (IsRateLimited ())
                return TooManyRequests ("Rate limit exceeded");

            var uid = CurrentUser.Id;
            // Plain paging path: offset, limit and includeArchived go to the service unchanged,
            // and the expand parameters are ignored.
            if (!asTree && !flat)
                return Ok (await _tree.ListRootPagesAsync (uid, offset, limit, includeArchived, cancellationToken).ConfigureAwait (false));

            // Clamps the expansion bounds: depth to 0..50 and the node limit to 1..1000. For
            // example, expandDepth=75 becomes 50, expandDepth=-3 becomes 0, and expandLimit=0
            // becomes 1.
            var safeDepth = Math.Max (0, Math.Min (50, expandDepth));
            var safeExpand = Math.Max (1, Math.Min (1000, expandLimit));
            if (asTree)
                return Ok (await _tree.BuildOthersTreeAsync (uid, safeDepth, safeExpand, includeArchived, cancellationToken).ConfigureAwait (false));
            return Ok (await _tree.BuildOthersFlatAsync (uid, safeDepth, safeExpand, includeArchived, cancellationToken).ConfigureAwait (false));
        }

        /// <summary>
        /// Searches pages in the workspace given by the workspace query parameter. It is marked
        /// BindRequired, so a missing value is a model-binding error. The query, paging values and
        /// archivedSources are passed to the search service as received.
        /// </summary>
        [HttpGet ("search")]
        public Task<IActionResult> Search (
            [FromQuery, BindRequired] Guid workspace,
            string query = "",
            int limit = 100,
            int offset = 0,
            string? archivedSources = null,
            CancellationToken cancellationToken = default)
            => Guarded (ProcessingError, "ERR59", async () =>
            {
                var result = await _search.SearchAsync (query, workspace, limit, offset, CurrentUser.Id, archivedSources, cancellationToken).ConfigureAwait (false);
                return Ok (result);
            });

        /// <summary>
        /// Lists the children of a page and picks the source from the Referer. A site GUID found
        /// there selects the public listing for that site; otherwise the current user's visible
        /// children are listed.
        /// </summary>
        [HttpGet ("{pageId:guid}/children")]
        public Task<IActionResult> Children (
            Guid pageId,
            int offset = 0,
            int limit = 50,
            bool includeArchived = false,
            CancellationToken cancellationToken = default)
            => Guarded ("Failed to load children", "ERR_CHILDREN", async () =>
            {
                // The public branch passes neither includeArchived nor the user id, so those two
                // only affect the signed-in branch.
                var siteId = ExtractSiteId (Request.Headers["Referer"].ToString ());
                if (siteId.HasValue)
                    return Ok (await _tree.ListPublicChildrenAsync (pageId, siteId.Value, offset, limit, cancellationToken).ConfigureAwait (false));

                return Ok (await _tree.ListVisibleChildrenAsync (pageId, offset, limit, includeArchived, CurrentUser.Id, cancellationToken).ConfigureAwait (false));
            });

        [HttpGet ("trash")]
        public Task<IActionResult> Trash (
            [FromQuery, BindRequired] Guid workspaceId,
            int offset = 0,
            int limit = 10,
            string query = "",
            CancellationToken cancellationToken = default)
            => Guarded (ProcessingError, "ERR51", async () =>
            {
                // A null query becomes an empty string, so the trash service always receives a
                // non-null filter.
                var result = await _trash.ListOwnerTrashAsync (workspaceId, CurrentUser.Id, offset, limit, query ?? string.Empty, cancellationToken).ConfigureAwait (false);
                return Ok (result);
            });

        [HttpGet ("favorites")]
        public Task<IActionResult> Favorites (CancellationToken cancellationToken)
            => Guarded (ProcessingError, "ERR74", async () =>
            {
                var result = await _favorites.ListAsync (CurrentUser.Id, null, cancellationToken).ConfigureAwait (false);
                return Ok (result);
            });

        /// <summary>
        /// Creates a page from the raw JSON body and answers 201 with the new page id, as a string,
        /// in data.
        /// </summary>
        [HttpPost]
        [UnexpectedApiError (ProcessingError, "ERR58")]
        public async Task<IActionResult> Create ([FromBody] JObject body, CancellationToken cancellationToken)
        {
            if (IsRateLimited ())
                return TooManyRequests ("Rate limit exceeded");

            // The body is parsed only after the rate-limit check, so throttled requests never
            // reach PageRequestParser. Update uses the same Page parser for its payload.
            var request = PageRequestParser.Page (body);
            var pageId = await _pages.CreateAsync (request, CurrentUser.Id, cancellationToken).ConfigureAwait (false);
            // Logs who created what and where, using the parsed workspace and parent ids next to
            // the id the service returned.
            _logger.LogInformation ("PAGES.CREATE uid={UserId} pageId={PageId} workspaceId={WorkspaceId} parentId={ParentId}",
                CurrentUser.Id, pageId, request.WorkspaceId, request.ParentId);

            return StatusCode (StatusCodes.Status201Created, new { data = pageId.ToString () });
        }

        /// <summary>
        /// The pageId segment has no route constraint. ASP.NET Core routing prefers the literal
        /// root, search, trash and favorites routes, so only other values land here. A value that
        /// is not a GUID makes Guid.Parse throw FormatException, which Guarded logs and turns into
        /// a 500 with ERR60.
        /// </summary>
        [HttpGet ("{pageId}")]
        public Task<IActionResult> Get (string pageId, CancellationToken cancellationToken)
            => Guarded (ProcessingError, "ERR60", async () =>
            {
                var result = await _pages.GetDetailsAsync (Guid.Parse (pageId), CurrentUser.Id, cancellationToken).ConfigureAwait (false);
                return Ok (result);
            });

        [HttpGet ("{pageId}/content")]
        public Task<IActionResult> Content (string pageId, CancellationToken cancellationToken)
            => Guarded (ProcessingError, "ERR62", async () =>
            {
                // Same parsing rule as Get: a malformed id ends as a logged 500 carrying ERR62.
                var result = await _pages.GetContentAsync (Guid.Parse (pageId), CurrentUser.Id, cancellationToken).ConfigureAwait (false);
                return Ok (result);
            });

        [HttpGet ("{pageId}/settings")]
        public Task<IActionResult> Settings (string pageId, CancellationToken cancellationToken)
            => Guarded (ProcessingError, "ERR64", async () =>
            {
                var result = await _pages.GetSettingsAsync (Guid.Parse (pageId), CurrentUser.Id, cancellationToken).ConfigureAwait (false);
                return Ok (result);
            });

        /// <summary>
        /// The guid route constraint means a non-GUID id never matches this action, unlike the
        /// string-typed routes below.
        /// </summary>
        [HttpPatch ("{pageId:guid}/cover")]
        [UnexpectedApiError (ProcessingError, "ERR46")]
        public async Task<IActionResult> UpdateCover (Guid pageId, [FromBody] JObject body, CancellationToken cancellationToken)
        {
            if (IsRateLimited ())
                return TooManyRequests ("Rate limit exceeded");

            await _pages.UpdateCoverAsync (pageId, PageRequestParser.Cover (body), CurrentUser.Id, cancellationToken).ConfigureAwait (false);
            return Success ("Cover data updated successfully", "6");
        }

        [HttpPatch ("{pageId}/content")]
        [UnexpectedApiError (ProcessingError, "ERR50")]
        public async Task<IActionResult> UpdateContent (string pageId, [FromBody] JObject content, CancellationToken cancellationToken)
        {
            if (IsRateLimited ())
                return TooManyRequests ("Rate limit exceeded");

            // Here Guid.Parse runs outside Guarded, so a malformed id leaves the action as a
            // FormatException. The content object goes to the service as it arrived.
            await _pages.UpdateContentAsync (Guid.Parse (pageId), content, CurrentUser.Id, cancellationToken).ConfigureAwait (false);
            return Success ("Page content updated successfully", "9");
        }

        [HttpPatch ("{pageId}/title")]
        [UnexpectedApiError (ProcessingError, "ERR53")]
        public async Task<IActionResult> UpdateTitle (string pageId, [FromBody] JObject body, CancellationToken cancellationToken)
        {
            if (IsRateLimited ())
                return TooManyRequests ("Rate limit exceeded");

            // body?[...] yields a null token when the body itself is null. ReadString receives
            // that token together with the field name.
            var title = PageRequestParser.ReadString (body?["title"], "title");
            await _pages.UpdateTitleAsync (Guid.Parse (pageId), title, CurrentUser.Id, cancellationToken).ConfigureAwait (false);
            return Success ("Title data updated successfully", "10");
        }

        [HttpPatch ("{pageId}/icon")]
        [UnexpectedApiError (ProcessingError, "ERR56")]
        public async Task<IActionResult> UpdateIcon (string pageId, [FromBody] JObject body, CancellationToken cancellationToken)
        {
            if (IsRateLimited ())
                return TooManyRequests ("Rate limit exceeded");

            var icon = PageRequestParser.ReadString (body?["icon"], "icon");
            await _pages.UpdateIconAsync (Guid.Parse (pageId), icon, CurrentUser.Id, cancellationToken).ConfigureAwait (false);
            // Unlike the other partial updates, this one answers 204 with no body.
            return NoContent ();
        }

        [HttpPatch ("{pageId:guid}")]
        [UnexpectedApiError (ProcessingError, "ERR76")]
        public async Task<IActionResult> Update (Guid pageId, [FromBody] JObject body, CancellationToken cancellationToken)
        {
            if (IsRateLimited ())
                return TooManyRequests ("Rate limit exceeded");

            // Returns the page object the service gives back rather than a Success message.
            var page = await _pages.UpdateAsync (pageId, PageRequestParser.Page (body), CurrentUser.Id, cancellationToken).ConfigureAwait (false);
            return Ok (page);
        }

        [HttpPatch ("{pageId}/settings")]
        [UnexpectedApiError (ProcessingError, "ERR79")]
        public async Task<IActionResult> UpdateSettings (string pageId, [FromBody] JObject body, CancellationToken cancellationToken)
        {
            if (IsRateLimited ())
                return TooManyRequests ("Rate limit exceeded");

            await _pages.UpdateSettingsAsync (Guid.Parse (pageId), PageRequestParser.Settings (body), CurrentUser.Id, cancellationToken).ConfigureAwait (false);
            return Success ("Page data updated successfully", "15");
        }

        [HttpDelete ("{pageId:guid}/favorites")]
        public Task<IActionResult> RemoveFavorite (Guid pageId, CancellationToken cancellationToken)
            => Guarded (ProcessingError, "ERR68", async () =>
            {
                // Removing and adding a favorite only pass the page id and the current user. Any
                // rule about duplicates or absent favorites is left to the favorites service.
                await _favorites.RemoveAsync (pageId, CurrentUser.Id, cancellationToken).ConfigureAwait (false);
                return Success ("Page data updated successfully", "12");
            });

        [HttpPost ("{pageId:guid}/favorites")]
        public Task<IActionResult> AddFavorite (Guid pageId, CancellationToken cancellationToken)
            => Guarded (ProcessingError, "ERR72", async () =>
            {
                await _favorites.AddAsync (pageId, CurrentUser.Id, cancellationToken).ConfigureAwait (false);
                return Success ("Page data updated successfully", "13");
            });

        /// <summary>
        /// Экстрактирует siteId из заголовка Referer (например, /site/{siteId}/...)
        /// </summary>
        internal static Guid? ExtractSiteId (string? referer)
        {
            // Null and empty referers yield null straight away.
            if (string.IsNullOrEmpty (referer)) return null;

            var siteIdx = referer.IndexOf ("/site/", StringComparison.Ordinal);
            if (siteIdx < 0) return null;

            // 6 is the length of "/site/". Only the first occurrence counts, and the next segment,
            // up to the next slash or the end of the string, must parse as a GUID. For a referer
            // ending in /site/{guid}/docs the candidate is that GUID. Without a following slash
            // the whole remainder is taken, so /site/{guid}?tab=1 yields null.
            var after = referer[(siteIdx + 6)..];
            var slashIdx = after.IndexOf ('/', StringComparison.Ordinal);
            var candidate = slashIdx >= 0 ? after[..slashIdx] : after;

            return Guid.TryParse (candidate, out var siteId) ? siteId : null;
        }

        /// <summary>
        /// Runs an endpoint body inside the rate-limit check and error mapping. A PagesApiException
        /// sends its own status, message and code to the client without being logged. Any other
        /// exception except OperationCanceledException is logged with errorCode and becomes a 500
        /// with errorMessage. Cancellation is left to propagate, so an aborted request is not
        /// reported as a server error.
        /// </summary>
        private async Task<IActionResult> Guarded (string errorMessage, string errorCode, Func<Task<IActionResult>> action)
        {
            try
            {
                if (IsRateLimited ())
                    return TooManyRequests ("Rate limit exceeded");
                return await action ().ConfigureAwait (false);
            }
            catch (PagesApiException ex)
            {
                return StatusCode (ex.Status, new ApiErrorResponse (ex.Message, ex.Code));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError (ex, "Ошибка обработки запроса к страницам ({Code})", errorCode);
                return StatusCode (StatusCodes.Status500InternalServerError, new ApiErrorResponse (errorMessage, errorCode));
            }
        }
    }
}
