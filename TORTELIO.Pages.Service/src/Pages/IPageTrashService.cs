/*
 * Declares two trash listings, ListOwnerTrashAsync and ListWorkspaceTrashAsync, with identical
 * parameters. Both are paged by offset and limit, filtered by a query string, and return a
 * PageTrashDto.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TORTELIO.Pages.Service.Pages.Models;

namespace TORTELIO.Pages.Service.Pages
{
    public interface IPageTrashService
    {
        Task<PageTrashDto> ListOwnerTrashAsync(
            Guid workspaceId,
            long userId,
            int offset,
            int limit,
            string query,
            CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Same signature as ListOwnerTrashAsync; only the method chosen differs.
        /// </summary>
        Task<PageTrashDto> ListWorkspaceTrashAsync(
            Guid workspaceId,
            long userId,
            int offset,
            int limit,
            string query,
            CancellationToken cancellationToken = default(CancellationToken));
    }
}
