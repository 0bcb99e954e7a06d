/*
 * Carries the unit of work and four repositories as init-only properties, so they can be passed
 * around as a single object.
 */
using TORTELIO.Pages.Dal;
using TORTELIO.Pages.Dal.Pages;
using TORTELIO.Pages.Dal.Users;
using TORTELIO.Pages.Dal.Workspaces;

namespace TORTELIO.Pages.Service.Impl.Users;

/// <summary>Группа зависимостей сервиса профиля пользователя.</summary>
public sealed class UserProfileDependencies
{
    /// <summary>
    /// There is no constructor check, so any property left unset stays null.
    /// </summary>
    public IPagesUnitOfWork UnitOfWork { get; init; }
    public IUserRepository UserRepository { get; init; }
    public IWorkspaceRepository WorkspaceRepository { get; init; }
    public IUserWorkspaceRoleRepository WorkspaceRoleRepository { get; init; }
    public IPageRepository PageRepository { get; init; }
}
