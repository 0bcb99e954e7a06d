/*
 * Declares workspace role checks for a user: the role itself as a string, and three yes-or-no
 * checks for owner, participant and owner-or-admin.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TORTELIO.Pages.Service.Workspaces
{
    public interface IWorkspaceRoleService
    {
        /// <summary>
        /// userId comes before workspaceId, the reverse of IPageImportService, which takes
        /// workspaceId first.
        /// </summary>
        Task<string> GetRoleAsync(long userId, Guid workspaceId, CancellationToken cancellationToken = default(CancellationToken));

        Task<bool> IsOwnerAsync(
            long userId,
            Guid workspaceId,
            CancellationToken cancellationToken = default(CancellationToken));

        Task<bool> IsParticipantAsync(
            long userId,
            Guid workspaceId,
            CancellationToken cancellationToken = default(CancellationToken));

        Task<bool> IsOwnerOrAdminAsync(
            long userId,
            Guid workspaceId,
            CancellationToken cancellationToken = default(CancellationToken));
    }
}
