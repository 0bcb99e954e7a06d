/*
 * Declares adding, removing and listing a user's favorite pages, plus a second add and remove pair
 * named Legacy that takes the same page and user arguments.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TORTELIO.Pages.Service.Pages.Models;

namespace TORTELIO.Pages.Service.Pages
{
    public interface IPageFavoriteService
    {
        Task AddAsync(Guid pageId, long userId, CancellationToken cancellationToken = default(CancellationToken));

        Task RemoveAsync(Guid pageId, long userId, CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// workspaceId is nullable, so a caller may list without naming a workspace.
        /// </summary>
        Task<IReadOnlyList<FavoritePageDto>> ListAsync(
            long userId,
            Guid? workspaceId,
            CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Same signature as AddAsync; only the method chosen differs.
        /// </summary>
        Task AddLegacyAsync(Guid pageId, long userId, CancellationToken cancellationToken = default(CancellationToken));

        Task RemoveLegacyAsync(Guid pageId, long userId, CancellationToken cancellationToken = default(CancellationToken));
    }
}
