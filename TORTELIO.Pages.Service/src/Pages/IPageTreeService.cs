/*
 * Declares reads of the page tree: a page's children for a user or for a public site, a user's
 * root pages, two builders limited by depth and perLevel, and a paged, sortable workspace listing.
 * Five calls return PageTreeItemDto lists; the workspace listing returns a string-keyed dictionary
 * of objects.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TORTELIO.Pages.Service.Pages.Models;

namespace TORTELIO.Pages.Service.Pages
{
    public interface IPageTreeService
    {
        /// <summary>
        /// includeArchived lets the caller choose whether archived children are part of the
        /// request.
        /// </summary>
        Task<IReadOnlyList<PageTreeItemDto>> ListVisibleChildrenAsync(
            Guid pageId,
            int offset,
            int limit,
            bool includeArchived,
            long userId,
            CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Takes a siteId and no userId, unlike the other child and root listings.
        /// </summary>
        Task<IReadOnlyList<PageTreeItemDto>> ListPublicChildrenAsync(
            Guid pageId,
            Guid siteId,
            int offset,
            int limit,
            CancellationToken cancellationToken = default(CancellationToken));

        Task<IReadOnlyList<PageTreeItemDto>> ListRootPagesAsync(
            long userId,
            int offset,
            int limit,
            bool includeArchived,
            CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Bounded by depth and perLevel rather than offset and limit.
        /// </summary>
        Task<IReadOnlyList<PageTreeItemDto>> BuildOthersTreeAsync(
            long userId,
            int depth,
            int perLevel,
            bool includeArchived,
            CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Same arguments and return type as BuildOthersTreeAsync.
        /// </summary>
        Task<IReadOnlyList<PageTreeItemDto>> BuildOthersFlatAsync(
            long userId,
            int depth,
            int perLevel,
            bool includeArchived,
            CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// sortBy and order are strings, and the result is a dictionary keyed by string rather than
        /// a typed DTO.
        /// </summary>
        Task<IReadOnlyDictionary<string, object>> GetWorkspacePagesAsync(
            Guid workspaceId,
            long userId,
            int offset,
            int limit,
            string sortBy,
            string order,
            bool includeArchived,
            CancellationToken cancellationToken = default(CancellationToken));
    }
}
