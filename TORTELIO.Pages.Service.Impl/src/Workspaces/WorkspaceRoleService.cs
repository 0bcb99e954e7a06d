/*
 * Answers role questions for one user in one workspace. GetRoleAsync reads the stored role record,
 * and the boolean checks compare its Role string with fixed role names.
 */
using TORTELIO.Pages.Dal.Workspaces;
using TORTELIO.Pages.Service.Workspaces;

namespace TORTELIO.Pages.Service.Impl.Workspaces;

/// <summary>Определяет роль пользователя в конкретном рабочем пространстве.</summary>
public sealed class WorkspaceRoleService(IUserWorkspaceRoleRepository roles) : IWorkspaceRoleService
{
    /// <summary>
    /// When no record exists for the user and workspace, this returns null, so every boolean check
    /// returns false.
    /// </summary>
    public async Task<string?> GetRoleAsync(long userId, Guid workspaceId, CancellationToken cancellationToken = default)
        => (await roles.GetAsync(userId, workspaceId, cancellationToken).ConfigureAwait(false))?.Role;

    /// <summary>
    /// Each check repeats the repository lookup, so combining checks costs one lookup per check.
    /// </summary>
    public async Task<bool> IsOwnerAsync(long userId, Guid workspaceId, CancellationToken cancellationToken = default)
        => await GetRoleAsync(userId, workspaceId, cancellationToken).ConfigureAwait(false) == "ROLE_OWNER";

    public async Task<bool> IsParticipantAsync(long userId, Guid workspaceId, CancellationToken cancellationToken = default)
        => await GetRoleAsync(userId, workspaceId, cancellationToken).ConfigureAwait(false) == "ROLE_PARTICIPANT";

    public async Task<bool> IsOwnerOrAdminAsync(long userId, Guid workspaceId, CancellationToken cancellationToken = default)
    {
        var role = await GetRoleAsync(userId, workspaceId, cancellationToken).ConfigureAwait(false);
        // The comparison is exact and case-sensitive, so "ROLE_ADMIN" gives true here but
        // "role_owner" gives false.
        return role is "ROLE_OWNER" or "ROLE_ADMIN";
    }
}
