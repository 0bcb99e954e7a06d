using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TORTELIO.Pages.Dal.Entities;

namespace TORTELIO.Pages.Dal.Pages;

/// <summary>
/// Pages with tree links, sort order, favorites, trash and public-access lookups.
/// </summary>
public interface IPageRepository
{
    /// <summary>
    /// A plain read without a lock; for sort-order allocation use GetForUpdateAsync inside a
    /// transaction.
    /// </summary>
    Task<PageEntity?> GetByIdAsync (Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// <see cref="GetByIdAsync"/> under a row lock — sort-order allocation
    /// reads the parent and the siblings race-free on that one row.
    /// </summary>
    Task<PageEntity?> GetForUpdateAsync (Guid id, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns the stored page's id.
    /// </summary>
    Task<Guid> InsertAsync (PageEntity page, CancellationToken cancellationToken = default);
    /// <summary>
    /// Writes the whole entity, so load the current row first to avoid overwriting other fields.
    /// </summary>
    Task UpdateAsync (PageEntity page, CancellationToken cancellationToken = default);
    /// <summary>
    /// The Light reads return reduced page rows suited to tree and list views.
    /// </summary>
    Task<IReadOnlyList<PageEntity>> GetByWorkspaceIdLightAsync (Guid workspaceId, CancellationToken cancellationToken = default);

    /// <summary>Favorites per page for a batch of pages. Empty list = no favorites.</summary>
    Task<IReadOnlyDictionary<Guid, IReadOnlyList<string>>> GetPageFavoritesAsync (IReadOnlyCollection<Guid> pageIds, CancellationToken cancellationToken = default);
    /// <summary>
    /// Pages for the given ids, with no guarantee that each id yields a row.
    /// </summary>
    Task<IReadOnlyList<PageEntity>> GetByIdsLightAsync (IReadOnlyCollection<Guid> ids, CancellationToken cancellationToken = default);
    /// <summary>
    /// Children one result page at a time; a null size returns them all.
    /// </summary>
    Task<IReadOnlyList<PageEntity>> GetChildrenLightAsync (Guid parentId, int page, int? size, CancellationToken cancellationToken = default);
    /// <summary>
    /// sortBy names the column to sort on and ascending gives the direction, with paging by page
    /// and size.
    /// </summary>
    Task<IReadOnlyList<PageEntity>> GetWorkspaceRootsLightAsync (Guid workspaceId, string sortBy, bool ascending, int page, int size, CancellationToken cancellationToken = default);

    /// <summary>
    /// Highest sort order among the siblings, or null when there are none; the next page takes the
    /// value after it.
    /// </summary>
    Task<int?> GetLastOrderAsync (Guid workspaceId, Guid? parentId, CancellationToken cancellationToken = default);

    /// <summary>Trashed pages outside share-archived lineages — the <c>/{Url}/trash</c> page.</summary>
    Task<(IReadOnlyList<PageEntity> Items, long TotalCount)> GetTrashPageAsync (Guid workspaceId, string? query, int page, int size, CancellationToken cancellationToken = default);

    /// <summary>
    /// Trashed pages of the workspace, share-archived included.
    /// </summary>
    Task<(IReadOnlyList<PageEntity> Items, long TotalCount)> GetWorkspaceTrashPageAsync (Guid workspaceId, string? query, int page, int size, CancellationToken cancellationToken = default);

    /// <summary>Workspace, owner and public state in one pass.</summary>
    Task<PageAccessFacts?> GetAccessFactsAsync (Guid pageId, long userId, CancellationToken cancellationToken = default);

    /// <summary>True when the page or any of its ancestors carries the archive mark.</summary>
    Task<bool> IsArchivedInLineageAsync (Guid pageId, bool includeSelf, CancellationToken cancellationToken = default);

    /// <summary>Sub-pages of any non-deleted kind.</summary>
    Task<IReadOnlyList<PageEntity>> GetAllChildrenLightAsync (Guid parentId, CancellationToken cancellationToken = default);

    /// <summary>
    /// The page a URL works under, or null when missing.
    /// </summary>
    Task<PageEntity?> GetByShortUrlAsync (string shortUrl, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sets the flag directly; RefreshHasChildrenAsync derives it from the children instead.
    /// </summary>
    Task SetHasChildrenAsync (Guid pageId, bool hasChildren, CancellationToken cancellationToken = default);

    /// <summary>Replaces the page's favorites markers; an empty list clears them all.</summary>
    Task SetPageFavoritesAsync (Guid pageId, IReadOnlyList<string> favorites, CancellationToken cancellationToken = default);
    /// <summary>
    /// Bumps only updatedAt, for example after a child changes, without rewriting the page.
    /// </summary>
    Task TouchAsync (Guid pageId, DateTime updatedAt, CancellationToken cancellationToken = default);
    /// <summary>
    /// Null for a workspace root.
    /// </summary>
    Task<Guid?> GetParentIdAsync (Guid pageId, CancellationToken cancellationToken = default);
    /// <summary>
    /// The pages above this one in its chain, as input for breadcrumbs and inherited checks.
    /// </summary>
    Task<IReadOnlyList<PageEntity>> GetAncestorsLightAsync (Guid pageId, CancellationToken cancellationToken = default);

    /// <summary>
    /// The <paramref name="fileIds"/> still linked from some live page that
    /// can be reached without authentication, excluding <paramref name="exceptPageId"/>.
    /// </summary>
    Task<IReadOnlyList<string>> GetFilesUsedByPublicPagesAsync (IReadOnlyCollection<string> fileIds, Guid exceptPageId, CancellationToken cancellationToken = default);
}
