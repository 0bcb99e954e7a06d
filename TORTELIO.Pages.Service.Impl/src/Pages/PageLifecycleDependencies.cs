/*
 * Bundles the unit of work, the page, lifecycle and pin repositories, the access and
 * workspace-role services, the version snapshotter and the memory cache into one object with
 * init-only properties, so they can be passed around as a single value. The null! initialisers
 * only silence nullable warnings, so any property left out of the object initializer is null at
 * runtime.
 */
using Microsoft.Extensions.Caching.Memory;
using TORTELIO.Pages.Dal;
using TORTELIO.Pages.Dal.Entities;
using TORTELIO.Pages.Dal.Pages;
using TORTELIO.Pages.Service.Exceptions;
using TORTELIO.Pages.Service.Pages;
using TORTELIO.Pages.Service.Pages.Models;
using TORTELIO.Pages.Service.Workspaces;

namespace TORTELIO.Pages.Service.Impl.Pages;

/// <summary>
/// Зависимости сервиса жизненного цикла страниц: unit of work, репозитории, кэш и снапшотер.
/// </summary>
public sealed class PageLifecycleDependencies
{
    public IPagesUnitOfWork UnitOfWork { get; init; } = null!;

    public IPageRepository Pages { get; init; } = null!;

    public IPageLifecycleRepository Lifecycle { get; init; } = null!;

    public IPagePinRepository Pins { get; init; } = null!;

    public IPageAccessService Access { get; init; } = null!;

    public IWorkspaceRoleService WorkspaceRoles { get; init; } = null!;

    public IPageVersionSnapshotService Snapshots { get; init; } = null!;

    public IMemoryCache Cache { get; init; } = null!;
}
