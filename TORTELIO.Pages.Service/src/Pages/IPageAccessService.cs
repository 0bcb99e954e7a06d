/*
 * Declares page permission queries for a user. Two return a nullable PageAccess, GetTreeRoleAsync
 * returns a non-nullable PageAccess, and four answer yes or no for view, edit, manage and
 * manage-archived. The two archive checks take only the page id and no user.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TORTELIO.Pages.Dal.Enums;

namespace TORTELIO.Pages.Service.Pages
{
    public interface IPageAccessService
    {
        /// <summary>
        /// PageAccess? means a null result is part of the contract, so callers must handle it.
        /// </summary>
        Task<PageAccess?> GetEffectiveAccessAsync(
            Guid pageId,
            long userId,
            CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Also nullable, with the same parameters as GetEffectiveAccessAsync.
        /// </summary>
        Task<PageAccess?> GetArchivedAccessAsync(
            Guid pageId,
            long userId,
            CancellationToken cancellationToken = default(CancellationToken));

        Task<bool> CanViewAsync(Guid pageId, long userId, CancellationToken cancellationToken = default(CancellationToken));

        Task<bool> CanEditAsync(Guid pageId, long userId, CancellationToken cancellationToken = default(CancellationToken));

        Task<bool> CanManageAsync(Guid pageId, long userId, CancellationToken cancellationToken = default(CancellationToken));

        Task<bool> CanManageArchivedAsync(Guid pageId, long userId, CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// The result type is not nullable, unlike GetEffectiveAccessAsync, so every call that
        /// completes yields a value.
        /// </summary>
        Task<PageAccess> GetTreeRoleAsync(
            Guid pageId,
            long userId,
            CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Takes no userId, so the answer depends on the page alone.
        /// </summary>
        Task<bool> IsArchivedEffectiveAsync(Guid pageId, CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Same parameters as IsArchivedEffectiveAsync, also without a user.
        /// </summary>
        Task<bool> HasArchivedAncestorAsync(Guid pageId, CancellationToken cancellationToken = default(CancellationToken));
    }
}
