/*
 * Declares a paged search of pages in one workspace for a user, returning a PageSearchResultDto.
 * It also takes an archivedSources string, and it takes limit before offset, the reverse of the
 * sharing, trash, tree and version interfaces.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TORTELIO.Pages.Service.Pages.Models;

namespace TORTELIO.Pages.Service.Pages
{
    public interface IPageSearchService
    {
        Task<PageSearchResultDto> SearchAsync(
            string query,
            Guid workspaceId,
            int limit,
            int offset,
            long userId,
            string archivedSources,
            CancellationToken cancellationToken = default(CancellationToken));
    }
}
