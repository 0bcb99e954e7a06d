/*
 * Runs a paged search of pages inside one workspace for one user and maps the repository rows to
 * response DTOs. SearchAsync first parses the archived-sources filter, then confirms that the
 * workspace and the user exist and that the user holds a role in that workspace, and only then
 * queries the search repository. Offset is treated as a page index, not a row count: the rows
 * skipped are page times size, and the response echoes the page index back as Offset.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using TORTELIO.Pages.Dal.Pages;
using TORTELIO.Pages.Dal.Users;
using TORTELIO.Pages.Dal.Workspaces;
using TORTELIO.Pages.Service.Exceptions;
using TORTELIO.Pages.Service.Pages;
using TORTELIO.Pages.Service.Pages.Models;

namespace TORTELIO.Pages.Service.Impl.Pages
{
    public sealed class PageSearchService : IPageSearchService
    {
        /// <summary>
        /// Upper bound on the limit a caller can request; larger values are clamped down to it.
        /// </summary>
        private const int MaxPageSize = 200;

        private readonly IPageSearchRepository _search;
        private readonly IWorkspaceRepository _workspaces;
        private readonly IUserRepository _users;
        private readonly IUserWorkspaceRoleRepository _roles;

        public PageSearchService(
            IPageSearchRepository search,
            IWorkspaceRepository workspaces,
            IUserRepository users,
            IUserWorkspaceRoleRepository roles)
        {
            _search = search;
            _workspaces = workspaces;
            _users = users;
            _roles = roles;
        }

        public async Task<PageSearchResultDto> SearchAsync(string query, Guid workspaceId, int limit, int offset, long userId, string archivedSources, CancellationToken cancellationToken = default)
        {
            // Parsing comes before any lookup, so a bad source value fails with 400 before the
            // workspace or user is read.
            var (includeWorkspace, includeShared) = ParseSources(archivedSources);

            if (await _workspaces.GetByIdAsync(workspaceId, cancellationToken).ConfigureAwait(false) is null)
                throw new ApiOperationException(404, "Workspace not found", "ERR_NOT_FOUND");

            // An unknown user gets the same 403 and message as a user with no role in the
            // workspace.
            if (await _users.GetByIdAsync(userId, cancellationToken).ConfigureAwait(false) is null)
                throw new ApiOperationException(403, "You do not have permission to view pages", "ERR403");

            if (await _roles.GetAsync(userId, workspaceId, cancellationToken).ConfigureAwait(false) is null)
                throw new ApiOperationException(403, "You do not have permission to view pages", "ERR403");

            // Example: offset -3 and limit 500 become page 0 and size 200; offset 2 and limit 0
            // become page 2 and size 1, skipping 2 rows.
            var page = Math.Max(0, offset);
            var size = Math.Min(MaxPageSize, Math.Max(1, limit));
            // The long cast keeps page times size from overflowing int when offset is large.
            var (rows, total) = await _search.SearchAsync(
                query?.Trim() ?? string.Empty,
                workspaceId,
                userId,
                includeWorkspace,
                includeShared,
                size,
                (long)page * size,
                cancellationToken).ConfigureAwait(false);
            return new PageSearchResultDto
            {
                Pagination = new PageSearchPaginationDto { Total = total, Limit = size, Offset = page },
                Pages = rows.Select(r => new PageSearchItemDto
                {
                    Id = r.Id.ToString(),
                    Reference = r.Reference,
                    Path = r.Path,
                    Icon = r.Icon,
                    Title = r.Title,
                    CreatedAt = r.CreatedAt,
                    Favorite = Array.Empty<string>(),
                    UpdatedAt = r.UpdatedAt,
                    Order = r.Order,
                    ParentId = r.ParentId,
                    IsPublic = r.IsPublic,
                    IncludeChildren = r.HasChildren,
                    Archived = r.Archived,
                    ArchivedExplicit = r.ArchivedExplicit,
                    ArchivedInherited = r.ArchivedInherited,
                    ArchivedAt = r.ArchivedAt
                }).ToList()
            };
        }

        /// <summary>
        /// Accepts a comma-separated, case-insensitive list with each entry trimmed, and repeated
        /// entries are harmless. Null or blank input turns both flags off. An empty entry, as in a
        /// trailing comma, is rejected with 400 like any other unknown source.
        /// </summary>
        private static (bool IncludeWorkspace, bool IncludeShared) ParseSources(string value)
        {
            var includeWorkspace = false;
            var includeShared = false;
            if (string.IsNullOrWhiteSpace(value)) return (false, false);
            foreach (var raw in value.Split(','))
            {
                var source = raw.Trim();
                switch (source.ToUpper(CultureInfo.InvariantCulture))
                {
                    case "WORKSPACE": includeWorkspace = true; break;
                    case "SHARED": includeShared = true; break;
                    default: throw new ApiOperationException(400, "Unsupported archived source: " + source, "ERR_HTTP_STATUS");
                }
            }
            return (includeWorkspace, includeShared);
        }
    }
}
