/*
 * Runs the lifecycle operations on pages arranged as a tree: moving to and restoring from the
 * trash, permanent deletion, archiving and unarchiving, duplication, moving and setting a PIN.
 * Each public operation first loads the page, answering 404 when it is absent. It then checks the
 * page's state and the caller's rights through the access dependency. All writes run inside one
 * unit-of-work transaction that is committed last. Subtree operations read the page's subtree,
 * which includes the page itself, and then recompute sibling order and parents' HasChildren flags.
 * Archiving also stores a snapshot of each user's effective role on every archived page.
 */
using TORTELIO.Pages.Dal;
using TORTELIO.Pages.Dal.Entities;
using TORTELIO.Pages.Dal.Enums;
using TORTELIO.Pages.Service.Exceptions;
using TORTELIO.Pages.Service.Pages;
using Microsoft.Extensions.Caching.Memory;

namespace TORTELIO.Pages.Service.Impl.Pages;

/// <summary>
/// Жизненный цикл страницы: trash, delete, restore, archive/unarchive, duplicate,
/// move, pin. Зависимости вынесены в PageLifecycleDependencies.
/// </summary>
public sealed class PageLifecycleService : IPageLifecycleService
{
    private const string PageNotFound = "Page not found";

    /// <summary>
    /// Limit on the trimmed PIN length in SetPinAsync; a value of 65 characters after trimming is
    /// rejected with 400.
    /// </summary>
    private const int MaxPinLength = 64;

    /// <summary>
    /// Repositories, access checks, unit of work, snapshot service and cache all come from this
    /// bundle; the service keeps no other state.
    /// </summary>
    private readonly PageLifecycleDependencies _deps;

    public PageLifecycleService(PageLifecycleDependencies dependencies)
    {
        _deps = dependencies;
    }

    #region Удаление / Trash / Restore / Permanently

    /// <summary>
    /// Moves the page and its live descendants to the trash under one shared timestamp, which
    /// RestoreAsync later uses to decide which pages come back together.
    /// </summary>
    public async Task TrashAsync(Guid pageId, long userId, CancellationToken cancellationToken = default)
    {
        var page = await RequirePageAsync(pageId, cancellationToken).ConfigureAwait(false);
        await RequireManageAsync(pageId, userId, cancellationToken).ConfigureAwait(false);
        // The permission check runs first, so a repeat call by a manager returns silently and
        // keeps the original DeletedAt.
        if (page.DeletedAt is not null) return;

        // A page the access layer reports as effectively archived is refused here and must go
        // through DeleteArchivedPermanentlyAsync.
        if (await _deps.Access.IsArchivedEffectiveAsync(pageId, cancellationToken).ConfigureAwait(false))
            throw new ArchivedPageOperationException("Archived page can be deleted only permanently");

        var subtree = await _deps.Lifecycle.GetSubtreeAsync(pageId, cancellationToken).ConfigureAwait(false);
        // Descendants already in the trash keep their older DeletedAt. If a child was trashed at
        // 10:00 and its parent at 11:00, restoring the parent leaves the child in the trash.
        var ids = subtree.Where(p => p.DeletedAt is null).Select(p => p.Id).ToList();

        await using var tx = await _deps.UnitOfWork.BeginAsync(cancellationToken).ConfigureAwait(false);
        // One DateTime.Now value is used for the whole batch, and sharing is removed for the same
        // ids in the same transaction.
        await _deps.Lifecycle.MarkDeletedAsync(ids, DateTime.Now, cancellationToken).ConfigureAwait(false);
        await _deps.Lifecycle.RemoveSharingAsync(ids, cancellationToken).ConfigureAwait(false);

        // The parent may have lost its last live child, so its HasChildren flag is recomputed
        // before commit.
        if (page.ParentPageId is { } parentId)
            await _deps.Lifecycle.RefreshHasChildrenAsync(parentId, cancellationToken).ConfigureAwait(false);

        await tx.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// No state check is made: the whole subtree, including trashed or archived descendants, is
    /// removed in DeleteSubtreeAsync's own transaction.
    /// </summary>
    public async Task DeletePermanentlyAsync(Guid pageId, long userId, CancellationToken cancellationToken = default)
    {
        var page = await RequirePageAsync(pageId, cancellationToken).ConfigureAwait(false);
        await RequireManageAsync(pageId, userId, cancellationToken).ConfigureAwait(false);
        await DeleteSubtreeAsync(page, cancellationToken).ConfigureAwait(false);
    }

    public async Task RestoreAsync(Guid pageId, long userId, CancellationToken cancellationToken = default)
    {
        var page = await RequirePageAsync(pageId, cancellationToken).ConfigureAwait(false);
        await RequireManageAsync(pageId, userId, cancellationToken).ConfigureAwait(false);
        // Restoring a page that is not in the trash does nothing.
        if (page.DeletedAt is null) return;

        var subtree = await _deps.Lifecycle.GetSubtreeAsync(pageId, cancellationToken).ConfigureAwait(false);
        // The restore set grows downward from the page. A descendant joins only if it was trashed
        // at the same instant and its parent has already joined. This single pass depends on the
        // order in which GetSubtreeAsync yields pages.
        var restore = new HashSet<Guid> { page.Id };
        foreach (var p in subtree)
        {
            if (p.Id != page.Id && p.DeletedAt == page.DeletedAt && p.ParentPageId is { } pp && restore.Contains(pp))
                restore.Add(p.Id);
        }

        // The workspace is needed below to read the sibling list the restored page rejoins.
        if (page.WorkspaceId is not { } workspaceId)
            throw new ApiOperationException(400, "Workspace is missing", "ERR_WORKSPACE");

        // When the old parent can no longer hold the page, this returns null and the page comes
        // back at the workspace root.
        var parentId = await ResolveRestoreParentAsync(page, cancellationToken).ConfigureAwait(false);

        await using var tx = await _deps.UnitOfWork.BeginAsync(cancellationToken).ConfigureAwait(false);
        await _deps.Lifecycle.RestoreAsync(restore, cancellationToken).ConfigureAwait(false);
        if (parentId != page.ParentPageId)
            await _deps.Lifecycle.SetParentAsync(page.Id, parentId, DateTime.Now, cancellationToken).ConfigureAwait(false);

        // The restored page is appended last. With live siblings [A, B], SetOrderAsync receives
        // [A, B, P]. Filtering out the page first keeps it from appearing twice.
        var siblings = (await _deps.Lifecycle.GetLiveSiblingsAsync(workspaceId, parentId, cancellationToken).ConfigureAwait(false))
            .Where(id => id != page.Id)
            .Append(page.Id).ToList();
        await _deps.Lifecycle.SetOrderAsync(siblings, cancellationToken).ConfigureAwait(false);

        // The page's own flag is refreshed too, since some of its children may still be in the
        // trash.
        if (parentId is { } parent)
            await _deps.Lifecycle.RefreshHasChildrenAsync(parent, cancellationToken).ConfigureAwait(false);
        await _deps.Lifecycle.RefreshHasChildrenAsync(page.Id, cancellationToken).ConfigureAwait(false);

        await tx.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    #endregion

    #region Архив

    /// <summary>
    /// Archives the page with its live subtree, with the time taken in UTC, and records an ARCHIVE
    /// version.
    /// </summary>
    public async Task ArchiveAsync(Guid pageId, long userId, CancellationToken cancellationToken = default)
    {
        var page = await RequirePageAsync(pageId, cancellationToken).ConfigureAwait(false);
        // Trashed pages are refused with 409 before the permission check.
        RequireNotDeleted(page);
        await RequireManageAsync(pageId, userId, cancellationToken).ConfigureAwait(false);

        if (await _deps.Access.IsArchivedEffectiveAsync(pageId, cancellationToken).ConfigureAwait(false))
            throw new ArchivedPageOperationException("Page is already archived");

        await using var tx = await _deps.UnitOfWork.BeginAsync(cancellationToken).ConfigureAwait(false);
        // The archive and the snapshot share one transaction, and the commit comes only after both
        // succeed.
        await ArchiveSubtreeAsync(page, DateTime.UtcNow, userId, cancellationToken).ConfigureAwait(false);
        await _deps.Snapshots.SnapshotAsync(new PageSnapshotRequest
        {
            PageId = pageId,
            UserId = userId,
            Action = PageVersionAction.ARCHIVE,
            Comment = "Archive page"
        }, cancellationToken).ConfigureAwait(false);
        await tx.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Only a page with its own ArchivedAt and archive scope id can be unarchived. A page with
    /// neither is refused with 409. Rights are checked with CanManageArchivedAsync, not
    /// CanManageAsync.
    /// </summary>
    public async Task UnarchiveAsync(Guid pageId, long userId, CancellationToken cancellationToken = default)
    {
        var page = await RequirePageAsync(pageId, cancellationToken).ConfigureAwait(false);
        if (page.ArchivedAt is null || page.ArchiveScopeId is not { } scopeId)
            throw new ApiOperationException(409, "Page is not archived explicitly", "ERR_STATE");
        if (!await _deps.Access.CanManageArchivedAsync(pageId, userId, cancellationToken).ConfigureAwait(false))
            throw new ApiOperationException(403, "You do not have permission to restore this page", "ERR403");

        // The subtree is read before UnarchiveAsync runs, so these entities still carry their
        // archive fields as they were.
        var subtree = await _deps.Lifecycle.GetSubtreeAsync(pageId, cancellationToken).ConfigureAwait(false);
        await using var tx = await _deps.UnitOfWork.BeginAsync(cancellationToken).ConfigureAwait(false);
        await _deps.Lifecycle.UnarchiveAsync(page.Id, scopeId, cancellationToken).ConfigureAwait(false);
        // Each separately archived descendant is archived again with its original ArchivedAt and
        // ArchivedBy. Only the topmost ones are needed, because ArchiveSubtreeAsync covers each
        // one's whole subtree.
        foreach (var another in TopmostArchived(subtree, page.Id))
            await ArchiveSubtreeAsync(another, another.ArchivedAt ?? DateTime.UtcNow, another.ArchivedBy, cancellationToken).ConfigureAwait(false);
        await _deps.Snapshots.SnapshotAsync(new PageSnapshotRequest
        {
            PageId = pageId,
            UserId = userId,
            Action = PageVersionAction.UNARCHIVE,
            Comment = "Restore page from archive"
        }, cancellationToken).ConfigureAwait(false);
        await tx.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Counterpart of DeletePermanentlyAsync for archived pages: it requires the archived state and
    /// uses the archive-specific permission.
    /// </summary>
    public async Task DeleteArchivedPermanentlyAsync(Guid pageId, long userId, CancellationToken cancellationToken = default)
    {
        var page = await RequirePageAsync(pageId, cancellationToken).ConfigureAwait(false);
        if (!await _deps.Access.IsArchivedEffectiveAsync(pageId, cancellationToken).ConfigureAwait(false))
            throw new ApiOperationException(409, "Page is not archived", "ERR_STATE");
        if (!await _deps.Access.CanManageArchivedAsync(pageId, userId, cancellationToken).ConfigureAwait(false))
            throw new ApiOperationException(403, "You do not have permission to delete this page", "ERR403");
        await DeleteSubtreeAsync(page, cancellationToken).ConfigureAwait(false);
    }

    #endregion

    #region Дублирование / Перемещение / Pin

    /// <summary>
    /// Copies only the page itself, not its children. Viewing the source is enough, but the caller
    /// needs create rights where the copy will live: edit on the source's parent, or a workspace
    /// owner or participant role at the root.
    /// </summary>
    public async Task<Guid> DuplicateAsync(Guid pageId, long userId, CancellationToken cancellationToken = default)
    {
        var source = await RequirePageAsync(pageId, cancellationToken).ConfigureAwait(false);
        RequireNotDeleted(source);
        if (!await _deps.Access.CanViewAsync(pageId, userId, cancellationToken).ConfigureAwait(false))
            throw new ApiOperationException(403, "You do not have permission to view this page", "ERR403");
        if (await _deps.Access.IsArchivedEffectiveAsync(pageId, cancellationToken).ConfigureAwait(false))
            throw new ArchivedPageOperationException("Cannot duplicate archived page");
        if (source.WorkspaceId is not { } workspaceId)
            throw new ApiOperationException(400, "Workspace is missing", "ERR_WORKSPACE");
        await RequireCreateRightsAsync(source.ParentPageId, workspaceId, userId, cancellationToken).ConfigureAwait(false);

        var copy = CopyOf(source, source.Title);
        // The copy sits right after its source: a source at order 3 gives a copy at 4. Siblings
        // are shifted from that position before the insert.
        copy.Order = source.Order + 1;

        await using var tx = await _deps.UnitOfWork.BeginAsync(cancellationToken).ConfigureAwait(false);
        await _deps.Lifecycle.ShiftOrderAsync(workspaceId, source.ParentPageId, copy.Order, cancellationToken).ConfigureAwait(false);
        await _deps.Pages.InsertAsync(copy, cancellationToken).ConfigureAwait(false);
        // The COPY version is recorded for the new page's id, after the insert.
        await _deps.Snapshots.SnapshotAsync(new PageSnapshotRequest
        {
            PageId = copy.Id,
            UserId = userId,
            Action = PageVersionAction.COPY,
            Comment = "Duplicated page"
        }, cancellationToken).ConfigureAwait(false);
        await tx.CommitAsync(cancellationToken).ConfigureAwait(false);
        return copy.Id;
    }

    /// <summary>
    /// parentId is raw text, and a blank value or "null" means the workspace root. order is a
    /// zero-based slot among the target's other live children; null puts the page last.
    /// </summary>
    public async Task MoveAsync(Guid pageId, string parentId, int? order, long userId, CancellationToken cancellationToken = default)
    {
        var page = await RequirePageAsync(pageId, cancellationToken).ConfigureAwait(false);
        RequireNotDeleted(page);
        if (!await _deps.Access.CanEditAsync(pageId, userId, cancellationToken).ConfigureAwait(false))
            throw new ApiOperationException(403, "You do not have permission to modify this page", "ERR403");
        if (await _deps.Access.IsArchivedEffectiveAsync(pageId, cancellationToken).ConfigureAwait(false))
            throw new ArchivedPageOperationException("Cannot move archived page");

        var newParentId = ParseOptionalId(parentId);
        var subtree = await _deps.Lifecycle.GetSubtreeAsync(pageId, cancellationToken).ConfigureAwait(false);
        Guid targetWorkspace;
        if (newParentId is { } targetParentId)
        {
            // The subtree includes the page itself, so a move under itself or under any descendant
            // returns 400.
            if (subtree.Any(p => p.Id == targetParentId))
                throw new ApiOperationException(400, "Cannot move page into itself or its subpage", "ERR_MOVE");
            var parent = await _deps.Pages.GetByIdAsync(targetParentId, cancellationToken).ConfigureAwait(false)
                ?? throw new ApiOperationException(404, "Parent page not found", "ERR_NOT_FOUND");
            RequireNotDeleted(parent);
            if (await _deps.Access.IsArchivedEffectiveAsync(parent.Id, cancellationToken).ConfigureAwait(false))
                throw new ArchivedPageOperationException("Cannot move under archived parent");
            // The workspace comes from the new parent, so a move can cross workspaces.
            targetWorkspace = parent.WorkspaceId ?? throw new ApiOperationException(400, "Workspace is missing", "ERR_WORKSPACE");
        }
        else
        {
            // A move to the root keeps the page in its current workspace.
            targetWorkspace = page.WorkspaceId ?? throw new ApiOperationException(400, "Workspace is missing", "ERR_WORKSPACE");
        }

        await RequireCreateRightsAsync(newParentId, targetWorkspace, userId, cancellationToken).ConfigureAwait(false);
        var siblings = (await _deps.Lifecycle.GetLiveSiblingsAsync(targetWorkspace, newParentId, cancellationToken).ConfigureAwait(false))
            .Where(id => id != pageId).ToList();
        // With 3 other siblings, order 10 clamps to 3 (last), order -2 clamps to 0, and null gives
        // 3.
        var clamped = Math.Clamp(order ?? siblings.Count, 0, siblings.Count);
        siblings.Insert(clamped, pageId);

        // A change of workspace counts as a parent change even when both parent ids are null.
        var parentChanged = newParentId != page.ParentPageId || targetWorkspace != page.WorkspaceId;
        await using var tx = await _deps.UnitOfWork.BeginAsync(cancellationToken).ConfigureAwait(false);
        if (parentChanged)
        {
            await _deps.Lifecycle.SetParentAsync(pageId, newParentId, DateTime.Now, cancellationToken).ConfigureAwait(false);
            // The whole unfiltered subtree changes workspace, trashed descendants included.
            if (targetWorkspace != page.WorkspaceId)
                await _deps.Lifecycle.SetWorkspaceAsync(subtree.Select(p => p.Id).ToList(), targetWorkspace, cancellationToken).ConfigureAwait(false);
        }
        await _deps.Lifecycle.SetOrderAsync(siblings, cancellationToken).ConfigureAwait(false);
        if (parentChanged)
        {
            // The old sibling list is read again and renumbered, so the gap the page left is
            // closed.
            if (page.WorkspaceId is { } oldWorkspace)
                await _deps.Lifecycle.SetOrderAsync(await _deps.Lifecycle.GetLiveSiblingsAsync(oldWorkspace, page.ParentPageId, cancellationToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false);
            if (page.ParentPageId is { } oldParentId)
                await _deps.Lifecycle.RefreshHasChildrenAsync(oldParentId, cancellationToken).ConfigureAwait(false);
            if (newParentId is { } pid)
                await _deps.Lifecycle.RefreshHasChildrenAsync(pid, cancellationToken).ConfigureAwait(false);
        }
        await tx.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Trims the PIN, then stores it and marks the page IsCrypted in one transaction. A null or
    /// whitespace-only PIN gives 400.
    /// </summary>
    public async Task SetPinAsync(Guid pageId, string pin, long userId, CancellationToken cancellationToken = default)
    {
        RequireNotDeleted(await RequirePageAsync(pageId, cancellationToken).ConfigureAwait(false));
        if (!await _deps.Access.CanEditAsync(pageId, userId, cancellationToken).ConfigureAwait(false))
            throw new ApiOperationException(403, "You do not have permission to modify this page", "ERR403");

        var value = pin?.Trim();
        if (string.IsNullOrEmpty(value)) throw new ApiOperationException(400, "PIN cannot be empty", "ERR_PIN");
        if (value.Length > MaxPinLength) throw new ApiOperationException(400, "PIN is too long", "ERR_PIN");

        await using var tx = await _deps.UnitOfWork.BeginAsync(cancellationToken).ConfigureAwait(false);
        await _deps.Pins.SetPinAsync(pageId, value, cancellationToken).ConfigureAwait(false);
        // The IsCrypted change is applied through the snapshot service together with its version
        // record; this request carries no Action.
        await _deps.Snapshots.MutateAndSnapshotAsync(new PageSnapshotRequest
        {
            PageId = pageId,
            UserId = userId,
            Comment = "Set page PIN"
        }, p => p.IsCrypted = true, cancellationToken).ConfigureAwait(false);
        await tx.CommitAsync(cancellationToken).ConfigureAwait(false);
        // The cached "page-pin:" entry is dropped only after the commit, so a failed transaction
        // leaves it in place.
        _deps.Cache.Remove("page-pin:" + pageId);
    }

    #endregion

    #region Вспомогательное

    /// <summary>
    /// Фабрика копии страницы. Новая запись с новым Id, title/content копируются,
    /// флаги нового состояния сбрасываются.
    /// </summary>
    internal static PageEntity CopyOf(PageEntity source, string? title)
    {
        ArgumentNullException.ThrowIfNull(source);
        var now = DateTime.Now;
        // A blank or whitespace title becomes "Untitled", and the reference is built from the
        // final title.
        var copyTitle = string.IsNullOrWhiteSpace(title) ? "Untitled" : title;
        // Content is deep-cloned, so edits to the copy's JSON leave the source's JObject alone.
        // Order is left unset for the caller, and the public, crypted and has-children flags start
        // false.
        return new PageEntity
        {
            Id = Guid.NewGuid(),
            Title = copyTitle,
            Icon = source.Icon,
            CoverPictureUrl = source.CoverPictureUrl,
            VerticalPosition = source.VerticalPosition,
            Content = source.Content?.DeepClone() as Newtonsoft.Json.Linq.JObject,
            Font = source.Font,
            SmallText = source.SmallText,
            FullWidth = source.FullWidth,
            Lock = source.Lock,
            WorkspaceId = source.WorkspaceId,
            ParentPageId = source.ParentPageId,
            CreatedAt = now, UpdatedAt = now,
            Reference = PageService.NewReference(copyTitle),
            IsPublic = false, IsCrypted = false, HasChildren = false,
        };
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Trashed descendants are skipped. Each call creates a fresh scope id for the pages it
    /// archives, and UnarchiveAsync later passes that id back. The role snapshot is stored together
    /// with the archive.
    /// </summary>
    private async Task ArchiveSubtreeAsync(PageEntity root, DateTime archivedAt, long? archivedBy, CancellationToken cancellationToken)
    {
        var subtree = (await _deps.Lifecycle.GetSubtreeAsync(root.Id, cancellationToken).ConfigureAwait(false))
            .Where(p => p.DeletedAt is null).ToList();
        var ids = subtree.Select(p => p.Id).ToList();
        var access = await SnapshotAccessAsync(root, subtree, cancellationToken).ConfigureAwait(false);
        await _deps.Lifecycle.ArchiveAsync(root.Id, ids, Guid.NewGuid(), archivedAt, archivedBy, access, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Снапшот эффективного доступа пользователей к страницам поддерева.
    /// Роли предков и роли в workspace учитываются так же, как при эффективном доступе.
    /// </summary>
    private async Task<IReadOnlyCollection<(Guid PageId, long UserId, string Role)>> SnapshotAccessAsync(
        PageEntity root, IReadOnlyList<PageEntity> subtree, CancellationToken cancellationToken)
    {
        // Ancestors are added to the parent map so NearestRole can climb above the archived root.
        // TryAdd keeps the subtree's entry if an id appears in both.
        var ancestors = await _deps.Pages.GetAncestorsLightAsync(root.Id, cancellationToken).ConfigureAwait(false);
        var parents = subtree.ToDictionary(p => p.Id, p => p.ParentPageId);
        foreach (var p in ancestors) parents.TryAdd(p.Id, p.ParentPageId);

        // Page roles are loaded for the subtree and its ancestors. Workspace roles come from the
        // root's workspace, or stay empty when it has none.
        var pageRoles = await _deps.Lifecycle.GetPageRolesAsync(parents.Keys.ToList(), cancellationToken).ConfigureAwait(false);
        var workspaceRoles = root.WorkspaceId is { } workspaceId
            ? await _deps.Lifecycle.GetWorkspaceRolesAsync(workspaceId, cancellationToken).ConfigureAwait(false)
            : Array.Empty<(long, string)>();

        // If the data holds duplicates, the first role for each user, or for each user and page,
        // wins.
        var owner = new Dictionary<long, string>();
        foreach (var (uid, role) in workspaceRoles) owner.TryAdd(uid, role);
        var roles = new Dictionary<(long, Guid), string>();
        foreach (var (uid, pid, role) in pageRoles) roles.TryAdd((uid, pid), role);

        var result = new List<(Guid, long, string)>();
        // Every user with a workspace role or any page role is checked against every page of the
        // subtree.
        foreach (var uid in owner.Keys.Concat(pageRoles.Select(r => r.Item1)).Distinct().ToList())
        {
            owner.TryGetValue(uid, out var ownerRole);
            foreach (var page in subtree)
            {
                // Precedence: a workspace owner gets FULL everywhere. Otherwise the nearest page
                // role on the page or its closest ancestor applies. Otherwise a participant gets
                // EDIT, and anyone else gets no row. So a participant holding role R on a
                // grandparent gets R, not EDIT.
                var effective = ownerRole == "ROLE_OWNER" ? "FULL"
                    : NearestRole(uid, page.Id, parents, roles) ?? (ownerRole == "ROLE_PARTICIPANT" ? "EDIT" : null);
                if (effective is not null) result.Add((page.Id, uid, effective));
            }
        }
        return result;
    }

    /// <summary>
    /// Climbs parent links from the page and returns the first role found. The walk ends at a null
    /// parent or at an id missing from the map, where GetValueOrDefault yields null. The visited
    /// set ends it if the parent data loops.
    /// </summary>
    private static string? NearestRole(long user, Guid pageId, Dictionary<Guid, Guid?> parents, Dictionary<(long, Guid), string> roles)
    {
        var visited = new HashSet<Guid>();
        Guid? id = pageId;
        while (id is { } current && visited.Add(current))
        {
            if (roles.TryGetValue((user, current), out var role)) return role;
            id = parents.GetValueOrDefault(current);
        }
        return null;
    }

    /// <summary>
    /// Yields archived, untrashed descendants (not the root) that have no archived page between
    /// them and the root. For R → A → B with A and B archived, only A is yielded. The results are
    /// produced lazily from the in-memory subtree.
    /// </summary>
    private static IEnumerable<PageEntity> TopmostArchived(IReadOnlyList<PageEntity> subtree, Guid rootId)
    {
        var archived = subtree.Where(p => p.Id != rootId && p.ArchivedAt is not null && p.DeletedAt is null).ToList();
        var archivedIds = archived.Select(p => p.Id).ToHashSet();
        var parents = subtree.ToDictionary(p => p.Id, p => p.ParentPageId);
        foreach (var page in archived)
        {
            var nested = false;
            Guid? id = page.ParentPageId;
            // The climb stops at the root or at an id outside the subtree's map.
            while (id is { } current && current != rootId && parents.ContainsKey(current))
            {
                if (archivedIds.Contains(current)) { nested = true; break; }
                id = parents[current];
            }
            if (!nested) yield return page;
        }
    }

    /// <summary>
    /// Hard-deletes every id in the subtree, trashed ones included, and refreshes the parent's flag
    /// in the same transaction.
    /// </summary>
    private async Task DeleteSubtreeAsync(PageEntity page, CancellationToken cancellationToken)
    {
        var subtree = await _deps.Lifecycle.GetSubtreeAsync(page.Id, cancellationToken).ConfigureAwait(false);
        await using var tx = await _deps.UnitOfWork.BeginAsync(cancellationToken).ConfigureAwait(false);
        await _deps.Lifecycle.DeleteAsync(subtree.Select(p => p.Id).ToList(), cancellationToken).ConfigureAwait(false);
        if (page.ParentPageId is { } parentId)
            await _deps.Lifecycle.RefreshHasChildrenAsync(parentId, cancellationToken).ConfigureAwait(false);
        await tx.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task<Guid?> ResolveRestoreParentAsync(PageEntity page, CancellationToken cancellationToken)
    {
        if (page.ParentPageId is not { } parentId) return null;
        var parent = await _deps.Pages.GetByIdAsync(parentId, cancellationToken).ConfigureAwait(false);
        // The old parent is rejected if it is missing, marked deleted by either field, or in
        // another workspace; null sends the page to the root.
        if (parent is null || parent.DeletedAt is not null || parent.IsDeleted || parent.WorkspaceId != page.WorkspaceId)
            return null;
        return await _deps.Access.IsArchivedEffectiveAsync(parentId, cancellationToken).ConfigureAwait(false) ? null : parentId;
    }

    /// <summary>
    /// Under a parent, edit access to that parent is required. At the root, only a workspace role
    /// of owner or participant passes, and a missing role gives 403.
    /// </summary>
    private async Task RequireCreateRightsAsync(Guid? parentId, Guid workspaceId, long userId, CancellationToken cancellationToken)
    {
        if (parentId is { } pid)
        {
            if (!await _deps.Access.CanEditAsync(pid, userId, cancellationToken).ConfigureAwait(false))
                throw new ApiOperationException(403, "EDIT (or FULL) access to parent is required", "ERR403");
            return;
        }
        var role = await _deps.WorkspaceRoles.GetRoleAsync(userId, workspaceId, cancellationToken).ConfigureAwait(false);
        if (role != "ROLE_OWNER" && role != "ROLE_PARTICIPANT")
            throw new ApiOperationException(403, "You do not have permission to modify this workspace", "ERR403");
    }

    /// <summary>
    /// Every public operation calls this before any permission check, so an unknown id gives 404
    /// whatever the caller's rights.
    /// </summary>
    private async Task<PageEntity> RequirePageAsync(Guid pageId, CancellationToken cancellationToken)
        => await _deps.Pages.GetByIdAsync(pageId, cancellationToken).ConfigureAwait(false)
           ?? throw new ApiOperationException(404, PageNotFound, "ERR_NOT_FOUND");

    /// <summary>
    /// Shared by trash, restore, permanent delete and archive, which all give the same 403 message.
    /// </summary>
    private async Task RequireManageAsync(Guid pageId, long userId, CancellationToken cancellationToken)
    {
        if (!await _deps.Access.CanManageAsync(pageId, userId, cancellationToken).ConfigureAwait(false))
            throw new ApiOperationException(403, "You do not have permission to delete this page", "ERR403");
    }

    /// <summary>
    /// Both deletion markers are checked, and either one triggers 409.
    /// </summary>
    private static void RequireNotDeleted(PageEntity page)
    {
        if (page.DeletedAt is not null || page.IsDeleted)
            throw new ApiOperationException(409, "Page is deleted", "ERR_STATE");
    }

    /// <summary>
    /// Null, whitespace or the text "null" mean no parent; any other text that is not a Guid gives
    /// 400 with ERR_MOVE.
    /// </summary>
    private static Guid? ParseOptionalId(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw) || raw == "null") return null;
        return Guid.TryParse(raw, out var id)
            ? id
            : throw new ApiOperationException(400, "Invalid parentId", "ERR_MOVE");
    }

    #endregion
}
