/*
 * Holds the repositories, unit of work and services that FormSharingService needs, assigned once
 * through init properties. Each property defaults to null, so every one has to be set when the
 * bundle is built.
 */
using TORTELIO.Pages.Dal;
using TORTELIO.Pages.Dal.Forms;
using TORTELIO.Pages.Dal.Users;
using TORTELIO.Pages.Dal.Workspaces;
using TORTELIO.Pages.Service.Forms;
using TORTELIO.Pages.Service.Workspaces;

namespace TORTELIO.Pages.Service.Impl.Forms;

/// <summary>
/// Grouped dependencies for <see cref="FormSharingService"/>.
/// </summary>
public sealed class FormSharingDependencies
{
    public IPagesUnitOfWork UnitOfWork { get; init; } = null!;

    public IFormRepository Forms { get; init; } = null!;

    public IUserFormRoleRepository FormRoles { get; init; } = null!;

    public IUserFormShortcutRepository Shortcuts { get; init; } = null!;

    public IUserRepository Users { get; init; } = null!;

    public IWorkspaceRepository Workspaces { get; init; } = null!;

    /// <summary>
    /// Repository for workspace role records, separate from the WorkspaceRoles service below.
    /// </summary>
    public IUserWorkspaceRoleRepository WorkspaceRoleRepository { get; init; } = null!;

    public IWorkspaceRoleService WorkspaceRoles { get; init; } = null!;

    public IFormAccessService Access { get; init; } = null!;
}
