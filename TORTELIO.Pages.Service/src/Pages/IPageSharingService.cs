/*
 * Declares sharing a page with other users: searching users, granting, updating and revoking a
 * role, listing members and leaving. Most of these calls take an actorId, and the update and
 * revoke calls also take a separate userId. A further call lists shared pages for a userId and can
 * be filtered by workspace.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TORTELIO.Pages.Service.Pages.Models;

namespace TORTELIO.Pages.Service.Pages
{
    public interface IPageSharingService
    {
        /// <summary>
        /// Takes offset before limit, together with a free-text query.
        /// </summary>
        Task<IReadOnlyList<ShareSearchUserDto>> SearchUsersAsync(
            Guid pageId,
            string query,
            int offset,
            int limit,
            long actorId,
            CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Grant, update and revoke each return a string.
        /// </summary>
        Task<string> GrantRoleAsync(
            Guid pageId,
            GrantRoleRequest request,
            long actorId,
            CancellationToken cancellationToken = default(CancellationToken));

        Task<string> UpdateRoleAsync(
            Guid pageId,
            long userId,
            UpdateRoleRequest request,
            long actorId,
            CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Takes no request object, only the page, the affected userId and the actorId.
        /// </summary>
        Task<string> RevokeRoleAsync(
            Guid pageId,
            long userId,
            long actorId,
            CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Returns a list of object, so members have no fixed element type in this contract.
        /// </summary>
        Task<IReadOnlyList<object>> ListMembersAsync(
            Guid pageId,
            long actorId,
            CancellationToken cancellationToken = default(CancellationToken));

        Task LeaveSharedPageAsync(
            Guid pageId,
            long actorId,
            CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Takes a userId rather than an actorId, plus a nullable workspaceId and an
        /// includeArchived flag besides the query and paging.
        /// </summary>
        Task<IReadOnlyList<PageTreeItemDto>> ListSharedPagesAsync(
            long userId,
            Guid? workspaceId,
            string query,
            int offset,
            int limit,
            bool includeArchived,
            CancellationToken cancellationToken = default(CancellationToken));
    }
}
