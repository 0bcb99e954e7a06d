/*
 * Groups the unit of work, the page, workspace, user and role repositories, and the role, access
 * and snapshot services into one object whose properties can only be set in an object initializer.
 */
using TORTELIO.Pages.Dal;
using TORTELIO.Pages.Dal.Pages;
using TORTELIO.Pages.Dal.Users;
using TORTELIO.Pages.Dal.Workspaces;
using TORTELIO.Pages.Service.Pages;
using TORTELIO.Pages.Service.Workspaces;

namespace TORTELIO.Pages.Service.Impl.Pages
{
    public sealed class PageServiceDependencies
    {
        /// <summary>
        /// default! only silences nullable warnings; a property left out of the initializer stays
        /// null, and nothing here checks it.
        /// </summary>
        public IPagesUnitOfWork UnitOfWork { get; init; } = default!;
        public IPageRepository Pages { get; init; } = default!;
        public IWorkspaceRepository Workspaces { get; init; } = default!;
        public IUserRepository Users { get; init; } = default!;
        public IWorkspaceRoleService WorkspaceRoles { get; init; } = default!;
        public IUserWorkspaceRoleRepository WorkspaceRoleRepository { get; init; } = default!;
        public IPageAccessService Access { get; init; } = default!;
        public IPageVersionSnapshotService Snapshots { get; init; } = default!;
    }
}
