using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TORTELIO.Pages.Dal.Entities;

namespace TORTELIO.Pages.Dal.Pages;

/// <summary>Snapshots that survive soft deletion in <c>tb_page_versions</c>.</summary>
public interface IPageVersionRepository
{
    /// <summary>Newest non-deleted snapshot, or null when the page has none.</summary>
    Task<PageVersionEntity?> GetLatestActiveAsync (Guid pageId, CancellationToken cancellationToken = default);

    /// <summary>Greatest <c>version_no</c> ever stored for the page, deleted or not; 0 when there are none.</summary>
    Task<int> GetMaxVersionNoAsync (Guid pageId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Take version_no from GetMaxVersionNoAsync plus one; deleted versions count, so numbers are
    /// never reused.
    /// </summary>
    Task<Guid> InsertAsync (PageVersionEntity version, CancellationToken cancellationToken = default);

    /// <summary>
    /// Non-deleted snapshots with their writer's login (null when that user is gone),
    /// newest first, and the total across all pages of the list.
    /// </summary>
    Task<(IReadOnlyList<(PageVersionEntity Version, string? AuthorName)> Versions, long Total)> ListActiveAsync (Guid pageId, int offset, int limit, CancellationToken cancellationToken = default);
    /// <summary>
    /// Null when the version is deleted or belongs to a different page.
    /// </summary>
    Task<PageVersionEntity?> GetActiveAsync (Guid pageId, Guid versionId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Soft delete that records who did it; the row stays and still counts toward
    /// GetMaxVersionNoAsync.
    /// </summary>
    Task MarkDeletedAsync (Guid versionId, long deletedBy, CancellationToken cancellationToken = default);
}
