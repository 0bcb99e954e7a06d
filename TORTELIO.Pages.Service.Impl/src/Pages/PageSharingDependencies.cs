/*
 * Groups eight repositories and services into one object whose init-only properties can only be
 * set in an object initializer.
 */
using TORTELIO.Pages.Dal;
using TORTELIO.Pages.Dal.Pages;
using TORTELIO.Pages.Dal.Users;
using TORTELIO.Pages.Dal.Workspaces;
using TORTELIO.Pages.Service.Pages;
using TORTELIO.Pages.Service.Workspaces;

namespace TORTELIO.Pages.Service.Impl.Pages;

public sealed class PageSharingDependencies
{
    /// <summary>
    /// Nothing here marks a property required or checks it, so any property left out of the
    /// initializer stays null.
    /// </summary>
    public IPagesUnitOfWork UnitOfWork { get; init; }
    public IPageRepository Pages { get; init; }
    public IUserPageRoleRepository Roles { get; init; }
    public IUserPageShortcutRepository Shortcuts { get; init; }
    public IUserRepository Users { get; init; }
    public IWorkspaceRoleService WorkspaceRoles { get; init; }
    public IUserWorkspaceRoleRepository WorkspaceRoleRepository { get; init; }
    public IPageAccessService Access { get; init; }
}
