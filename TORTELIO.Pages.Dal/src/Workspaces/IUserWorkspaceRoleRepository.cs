using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TORTELIO.Pages.Dal.Entities;

namespace TORTELIO.Pages.Dal.Workspaces;

/// <summary>
/// Role cards that grant users roles within a workspace.
/// </summary>
public interface IUserWorkspaceRoleRepository
{
    /// <returns>
    /// The new <c>tb_user_workspace_roles.id</c>.
    /// </returns>
    Task<long> InsertAsync (UserWorkspaceRoleEntity role, CancellationToken cancellationToken = default);
    /// <summary>
    /// All role cards of the workspace.
    /// </summary>
    Task<IReadOnlyList<UserWorkspaceRoleEntity>> GetByWorkspaceAsync (Guid workspaceId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Null when the user has no card in that workspace.
    /// </summary>
    Task<UserWorkspaceRoleEntity?> GetAsync (long userId, Guid workspaceId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Clears the user's cards across every workspace.
    /// </summary>
    Task DeleteByUserIdAsync (long userId, CancellationToken cancellationToken = default);

    /// <summary>
    /// User id of the workspace's primary owner, or null when there is none.
    /// </summary>
    Task<long?> GetPrimaryOwnerIdAsync (Guid workspaceId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Workspace ids the user holds <paramref name="role"/> on.
    /// Empty when the user holds no such role card.
    /// </summary>
    Task<IReadOnlyList<Guid>> GetWorkspaceIdsByRoleAsync (long userId, string role, CancellationToken cancellationToken = default);

    /// <summary>
    /// Of <paramref name="candidateIds"/>, the user ids that hold a role card
    /// in some workspace where the user also holds one.
    /// </summary>
    Task<IReadOnlyList<long>> GetWorkspaceMateIdsAsync (long userId, IReadOnlyCollection<long> candidateIds, CancellationToken cancellationToken = default);
}
