using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TORTELIO.Pages.Dal.Pages;

/// <summary>
/// Full-text search over the searchable fields of <c>tb_pages</c>.
/// </summary>
public interface IPageSearchRepository
{
    /// <summary>
    /// One page of matches across the workspace.
    /// </summary>
    /// <param name="rowOffset">
    /// Rows to skip, so a continuation returns different ones than the previous call.
    /// </param>
    /// <returns>Rows and the match total.</returns>
    Task<(IReadOnlyList<PageSearchRow> Rows, long TotalCount)> SearchAsync (
        string term,
        Guid workspaceId,
        long userId,
        bool includeWorkspaceArchived,
        bool includeSharedArchived,
        int limit,
        long rowOffset,
        CancellationToken cancellationToken = default);
}
