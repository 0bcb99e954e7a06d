/*
 * Groups the repositories and services that PageTemplateService needs into one object filled
 * through property initializers; each property is declared non-nullable but defaults to null, so
 * any that is left unset stays null at runtime.
 */
using TORTELIO.Pages.Dal;
using TORTELIO.Pages.Dal.Pages;
using TORTELIO.Pages.Dal.Users;
using TORTELIO.Pages.Dal.Workspaces;
using TORTELIO.Pages.Service.Pages;
using TORTELIO.Pages.Service.Templates;
using TORTELIO.Pages.Service.Workspaces;
namespace TORTELIO.Pages.Service.Impl.Templates;
public sealed class PageTemplateServiceDependencies
{
    /// <summary>
    /// Supplies the transaction that InstantiateAsync opens around all page inserts.
    /// </summary>
    public IPagesUnitOfWork UnitOfWork { get; init; } = null!;
    public IPageTemplateRepository Templates { get; init; } = null!;
    public ITemplateAssetResolver Assets { get; init; } = null!;
    public IPageRepository Pages { get; init; } = null!;
    public IWorkspaceRepository Workspaces { get; init; } = null!;
    public IUserRepository Users { get; init; } = null!;
    public IWorkspaceRoleService WorkspaceRoles { get; init; } = null!;
    public IPageAccessService Access { get; init; } = null!;
    public IPageVersionSnapshotService Snapshots { get; init; } = null!;
}
