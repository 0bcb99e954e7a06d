/*
 * Builds the page trees and lists that users and public visitors see: children of a page, public
 * children of a site root, root pages, nested and flat trees, and a workspace hierarchy returned
 * as dictionaries. Root pages come from the user's shortcut records. Inside a workspace, shortcut
 * records filed under a node are merged after its real children, and duplicates are dropped. Each
 * user-facing call creates its own TreeContext, which caches access facts and archived state per
 * page id for that call, so repeated checks during recursion reuse the first result. A page counts
 * as archived if it has its own ArchivedAt, or if its parent's state (passed in, or looked up
 * through the lineage) is archived.
 */
using TORTELIO.Pages.Dal.Entities;
using TORTELIO.Pages.Dal.Enums;
using TORTELIO.Pages.Dal.Pages;
using TORTELIO.Pages.Dal.Users;
using TORTELIO.Pages.Dal.Workspaces;
using TORTELIO.Pages.Service.Exceptions;
using TORTELIO.Pages.Service.Pages;
using TORTELIO.Pages.Service.Pages.Models;

namespace TORTELIO.Pages.Service.Impl.Pages;

public sealed class PageTreeService : IPageTreeService
{
    /// <summary>
    /// Serves two purposes: the largest page size for the workspace listing, and the recursion
    /// depth cap in WorkspacePageAsync.
    /// </summary>
    private const int MaxWorkspacePages = 200;

    private readonly IPageRepository _pages;
    private readonly IUserPageShortcutRepository _shortcuts;
    private readonly IUserRepository _users;
    private readonly IUserWorkspaceRoleRepository _roles;
    private readonly IWorkspaceRepository _workspaces;

    public PageTreeService(
        IPageRepository pages,
        IUserPageShortcutRepository shortcuts,
        IUserRepository users,
        IUserWorkspaceRoleRepository roles,
        IWorkspaceRepository workspaces)
    {
        _pages = pages;
        _shortcuts = shortcuts;
        _users = users;
        _roles = roles;
        _workspaces = workspaces;
    }

    /// <summary>
    /// Fails with 404 if the parent is missing and 403 if it can't be viewed. The offset is clamped
    /// to at least 0 and the limit to 1..50, so a limit of 0 becomes 1 and 80 becomes 50. Shortcut
    /// pages are appended after the paged real children and are not paged themselves.
    /// </summary>
    public async Task<IReadOnlyList<PageTreeItemDto>> ListVisibleChildrenAsync(Guid pageId, int offset, int limit, bool includeArchived, long userId,
        CancellationToken cancellationToken = default)
    {
        var context = new TreeContext(this, userId, includeArchived);
        var parent = await _pages.GetByIdAsync(pageId, cancellationToken).ConfigureAwait(false)
            ?? throw new ApiOperationException(404, "Parent page not found", "ERR_PAGE");
        var parentFacts = await context.FactsAsync(pageId, cancellationToken).ConfigureAwait(false);
        if (!PageAccessService.CanView(parentFacts))
            throw new ApiOperationException(403, "Access denied", "ERR403");

        // A null parent state makes ArchivedAsync query the lineage, because the parent's own
        // ancestors are unknown here.
        var parentArchived = await context.ArchivedAsync(parent, null, cancellationToken).ConfigureAwait(false);
        if (!includeArchived && parentArchived)
            return Array.Empty<PageTreeItemDto>();

        var children = await _pages.GetChildrenLightAsync(pageId, Math.Max(0, offset), Math.Min(50, Math.Max(1, limit)), cancellationToken)
            .ConfigureAwait(false);
        var result = new List<PageTreeItemDto>();
        var seen = new HashSet<Guid>();
        foreach (var child in children)
        {
            // Real children inherit parentArchived, so no lineage query is needed for them.
            if (!await context.IsVisibleAsync(child, parentArchived, cancellationToken).ConfigureAwait(false))
                continue;
            // This set only keeps shortcut pages from repeating a real child already listed.
            seen.Add(child.Id);
            result.Add(await context.SharedAsync(child, child.ParentPageId, parentArchived, cancellationToken).ConfigureAwait(false));
        }

        // Shortcuts are looked up per workspace, so a page without a workspace has none to merge.
        if (parent.WorkspaceId is null)
            return result;

        var shortcutPages = await LoadShortcutPagesAsync(userId, parent, cancellationToken).ConfigureAwait(false);
        foreach (var child in shortcutPages)
        {
            // Shortcut pages may live under a different real parent, so their archived state comes
            // from the lineage. When seen.Add returns false, the page was already added and the
            // first occurrence wins.
            if (!await context.IsVisibleAsync(child, null, cancellationToken).ConfigureAwait(false) || !seen.Add(child.Id))
                continue;
            result.Add(await context.SharedAsync(child, child.ParentPageId, null, cancellationToken).ConfigureAwait(false));
        }

        return result;
    }

    /// <summary>
    /// Only lists children of the site root itself; any other pageId returns empty. The context
    /// uses user 0 and is only used to cache archived state, not access facts.
    /// </summary>
    public async Task<IReadOnlyList<PageTreeItemDto>> ListPublicChildrenAsync(Guid pageId, Guid siteId, int offset, int limit,
        CancellationToken cancellationToken = default)
    {
        if (pageId != siteId)
            return Array.Empty<PageTreeItemDto>();
        var site = await _pages.GetByIdAsync(pageId, cancellationToken).ConfigureAwait(false);
        if (site is null || site.DeletedAt is not null || !site.IsPublic || !site.HasChildren)
            return Array.Empty<PageTreeItemDto>();

        var context = new TreeContext(this, 0, false);
        // If the site root is archived, every child inherits that state and is skipped below.
        var rootArchived = await context.ArchivedAsync(site, null, cancellationToken).ConfigureAwait(false);
        var result = new List<PageTreeItemDto>();
        var children = await _pages.GetChildrenLightAsync(pageId, Math.Max(0, offset), Math.Min(50, Math.Max(1, limit)), cancellationToken)
            .ConfigureAwait(false);
        foreach (var page in children)
        {
            if (page.IsDeleted || !page.IsPublic)
                continue;
            var archived = await context.ArchivedAsync(page, rootArchived, cancellationToken).ConfigureAwait(false);
            if (archived)
                continue;
            // By this point archived is always false, and a null hasChildren falls back to the
            // entity flag.
            result.Add(ToShared(page, page.ParentPageId, archived, PageAccess.VIEW.ToString(), null));
        }
        return result;
    }

    /// <summary>
    /// Loads every root shortcut, filters them, and then pages in memory. For example, with 5
    /// visible roots, offset 3 and limit 10: start = 3, end = min(5, 13) = 5, so 2 items come back.
    /// The long cast keeps start + limit from overflowing int, and a negative limit yields an empty
    /// range.
    /// </summary>
    public async Task<IReadOnlyList<PageTreeItemDto>> ListRootPagesAsync(long userId, int offset, int limit, bool includeArchived,
        CancellationToken cancellationToken = default)
    {
        var context = new TreeContext(this, userId, includeArchived);
        var roots = new List<PageTreeItemDto>();
        foreach (var page in await LoadRootPagesAsync(userId, cancellationToken).ConfigureAwait(false))
        {
            if (await context.IsVisibleAsync(page, null, cancellationToken).ConfigureAwait(false))
                roots.Add(await context.SharedAsync(page, null, null, cancellationToken).ConfigureAwait(false));
        }
        var start = Math.Max(0, offset);
        if (start >= roots.Count)
            return Array.Empty<PageTreeItemDto>();
        var end = (int)Math.Min(roots.Count, (long)start + Math.Max(0, limit));
        return roots.GetRange(start, end - start);
    }

    public async Task<IReadOnlyList<PageTreeItemDto>> BuildOthersTreeAsync(long userId, int depth, int perLevel, bool includeArchived,
        CancellationToken cancellationToken = default)
    {
        var context = new TreeContext(this, userId, includeArchived);
        // Depth is clamped to 0..50 and the per-level count to 1..1000.
        var maxDepth = Math.Max(0, Math.Min(50, depth));
        var childLimit = Math.Max(1, Math.Min(1000, perLevel));
        // The seen set is shared across all roots, so a page reachable from two roots appears only
        // under the first one.
        var seen = new HashSet<Guid>();
        var result = new List<PageTreeItemDto>();
        foreach (var root in await LoadRootPagesAsync(userId, cancellationToken).ConfigureAwait(false))
        {
            if (!await context.IsVisibleAsync(root, null, cancellationToken).ConfigureAwait(false))
                continue;
            var node = await BuildTreeNodeAsync(context, root, null, maxDepth, childLimit, seen, cancellationToken).ConfigureAwait(false);
            if (node is not null)
                result.Add(node);
        }
        // The ids are workspace ids where the user holds ROLE_OWNER. Prune removes nodes in those
        // workspaces together with their whole subtrees.
        var ownedRootIds = (await _roles.GetWorkspaceIdsByRoleAsync(userId, "ROLE_OWNER", cancellationToken).ConfigureAwait(false)).ToHashSet();
        return Prune(result, ownedRootIds);
    }

    /// <summary>
    /// Unlike the nested tree, depth and perLevel are not clamped here, and owned workspaces are
    /// not pruned. AppendFlatAsync raises perLevel to at least 1 and stops once depth reaches 0.
    /// </summary>
    public async Task<IReadOnlyList<PageTreeItemDto>> BuildOthersFlatAsync(long userId, int depth, int perLevel, bool includeArchived,
        CancellationToken cancellationToken = default)
    {
        var context = new TreeContext(this, userId, includeArchived);
        var seen = new HashSet<Guid>();
        var result = new List<PageTreeItemDto>();
        foreach (var root in await LoadRootPagesAsync(userId, cancellationToken).ConfigureAwait(false))
        {
            if (await context.IsVisibleAsync(root, null, cancellationToken).ConfigureAwait(false))
                await AppendFlatAsync(context, root, null, null, depth, perLevel, seen, result, cancellationToken).ConfigureAwait(false);
        }
        return result;
    }

    /// <summary>
    /// Requires the workspace (404), the user, and a role record for the user in that workspace
    /// (403). Access facts are not consulted.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, object?>> GetWorkspacePagesAsync(Guid workspaceId, long userId, int offset, int limit,
        string sortBy, string order, bool includeArchived, CancellationToken cancellationToken = default)
    {
        var workspace = await _workspaces.GetByIdAsync(workspaceId, cancellationToken).ConfigureAwait(false)
            ?? throw new ApiOperationException(404, "Workspace not found", "ERR40");
        _ = await _users.GetByIdAsync(userId, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("User not found");
        _ = await _roles.GetAsync(userId, workspace.Id, cancellationToken).ConfigureAwait(false)
            ?? throw new ApiOperationException(403, "Access Denied", "ERR81");
        // Order matching ignores case. A null order becomes empty and therefore throws.
        var ascending = (order ?? string.Empty).ToUpperInvariant() switch
        {
            "ASC" => true,
            "DESC" => false,
            _ => throw new InvalidOperationException($"Invalid value '{order}' for orders given")
        };
        var pageSize = Math.Clamp(limit, 1, MaxWorkspacePages);
        // The offset is converted into a page number by integer division. For example, offset 45
        // with limit 20 gives page 2 (items 40–59), while the response still reports offset 45.
        var pageNumber = Math.Max(0, offset) / pageSize;
        var roots = await _pages.GetWorkspaceRootsLightAsync(workspaceId, sortBy, ascending, pageNumber, pageSize, cancellationToken)
            .ConfigureAwait(false);

        var result = new List<object?>();
        foreach (var root in roots)
        {
            if (root.DeletedAt is not null || root.IsDeleted)
                continue;
            // Roots take their archived state from their own ArchivedAt only, with no lineage
            // lookup. Descendants then inherit it through the flag.
            var archived = root.ArchivedAt is not null;
            if (!includeArchived && archived)
                continue;
            result.Add(await WorkspacePageAsync(root, archived, includeArchived, 0, cancellationToken).ConfigureAwait(false));
        }

        return new Dictionary<string, object?>
        {
            ["pagination"] = new Dictionary<string, object?> { ["limit"] = pageSize, ["offset"] = offset },
            ["pages"] = result
        };
    }

    /// <summary>
    /// Loads every child of each node (the null limit) recursively, skipping deleted children. A
    /// child is archived if it or any ancestor on this path is. Below depth MaxWorkspacePages,
    /// children are no longer loaded and the list stays empty.
    /// </summary>
    private async Task<Dictionary<string, object?>> WorkspacePageAsync(PageEntity page,
        bool archived, bool includeArchived, int depth, CancellationToken cancellationToken)
    {
        var children = new List<object?>();
        if (depth < MaxWorkspacePages)
        {
            var childPages = await _pages.GetChildrenLightAsync(page.Id, 0, null, cancellationToken).ConfigureAwait(false);
            foreach (var child in childPages)
            {
                if (child.DeletedAt is not null || child.IsDeleted)
                    continue;
                var childArchived = archived || child.ArchivedAt is not null;
                if (!includeArchived && childArchived)
                    continue;
                children.Add(await WorkspacePageAsync(child, childArchived, includeArchived, depth + 1, cancellationToken).ConfigureAwait(false));
            }
        }

        var archivedExplicit = page.ArchivedAt is not null;
        return new Dictionary<string, object?>
        {
            ["id"] = page.Id.ToString(),
            ["title"] = page.Title,
            ["icon"] = page.Icon,
            ["order"] = page.Order,
            ["updatedAt"] = page.UpdatedAt,
            ["createdAt"] = page.CreatedAt,
            ["public"] = page.IsPublic,
            ["archived"] = archived,
            ["archivedExplicit"] = archivedExplicit,
            ["archivedInherited"] = archived && !archivedExplicit,
            ["archivedAt"] = page.ArchivedAt,
            ["children"] = children
        };
    }

    /// <summary>
    /// Returns null when the page was already placed, which also ends cycles. Depth counts the
    /// levels still to expand, so depth 0 yields a node with no children. Real children are limited
    /// to perLevel and inherit archived state. Shortcut children skip pages already among the real
    /// children.
    /// </summary>
    private async Task<PageTreeItemDto?> BuildTreeNodeAsync(TreeContext context, PageEntity node,
        bool? parentArchived, int depth, int perLevel, HashSet<Guid> seen, CancellationToken cancellationToken)
    {
        // The page is marked before recursing, so a descendant that points back at it is rejected.
        if (!seen.Add(node.Id))
            return null;
        var archived = await context.ArchivedAsync(node, parentArchived, cancellationToken).ConfigureAwait(false);
        var children = new List<PageTreeItemDto>();
        if (depth > 0)
        {
            var realChildren = await _pages.GetChildrenLightAsync(node.Id, 0, perLevel, cancellationToken).ConfigureAwait(false);
            // The id set also holds real children that are not visible, so a shortcut to a hidden
            // real child is not added back.
            var realIds = realChildren.Select(c => c.Id).ToHashSet();
            foreach (var child in realChildren)
            {
                // Thanks to short-circuiting, recursion happens only for visible children.
                if (await context.IsVisibleAsync(child, archived, cancellationToken).ConfigureAwait(false)
                    && await BuildTreeNodeAsync(context, child, archived, depth - 1, perLevel, seen, cancellationToken).ConfigureAwait(false) is { } nested)
                    children.Add(nested);
            }
            var shortcutPages = await LoadShortcutPagesAsync(context.UserId, node, cancellationToken).ConfigureAwait(false);
            foreach (var child in shortcutPages)
            {
                if (realIds.Contains(child.Id)
                    || !await context.IsVisibleAsync(child, null, cancellationToken).ConfigureAwait(false)
                    || await BuildTreeNodeAsync(context, child, null, depth - 1, perLevel, seen, cancellationToken).ConfigureAwait(false) is not { } nested)
                    continue;
                children.Add(nested);
            }
        }
        var facts = await context.FactsAsync(node.Id, cancellationToken).ConfigureAwait(false);
        // HasChildren is true when the entity says so or when any child was built, even if those
        // children came only from shortcuts.
        var shared = ToShared(node, node.ParentPageId, archived, PageAccessService.TreeRole(facts).ToString(), node.HasChildren || children.Count > 0);
        shared.Children = children;
        return shared;
    }

    /// <summary>
    /// Appends nodes in pre-order: each node comes before its children. logicalParentId is the node
    /// under which the page was reached, which for shortcut pages can differ from ParentPageId.
    /// Roots get null.
    /// </summary>
    private async Task AppendFlatAsync(TreeContext context, PageEntity node, Guid? logicalParentId,
        bool? parentArchived, int depth, int perLevel, HashSet<Guid> seen, List<PageTreeItemDto> result, CancellationToken cancellationToken)
    {
        if (!seen.Add(node.Id))
            return;
        var archived = await context.ArchivedAsync(node, parentArchived, cancellationToken).ConfigureAwait(false);
        var facts = await context.FactsAsync(node.Id, cancellationToken).ConfigureAwait(false);
        result.Add(ToShared(node, logicalParentId, archived, PageAccessService.TreeRole(facts).ToString(), null));
        // The depth check comes after adding the node, so depth 0 adds only the node and depth 1
        // adds one more level.
        if (depth <= 0)
            return;

        var realChildren = await _pages.GetChildrenLightAsync(node.Id, 0, Math.Max(1, perLevel), cancellationToken).ConfigureAwait(false);
        var realIds = realChildren.Select(c => c.Id).ToHashSet();
        foreach (var child in realChildren)
        {
            if (await context.IsVisibleAsync(child, archived, cancellationToken).ConfigureAwait(false))
                await AppendFlatAsync(context, child, node.Id, archived, depth - 1, perLevel, seen, result, cancellationToken).ConfigureAwait(false);
        }
        var shortcutPages = await LoadShortcutPagesAsync(context.UserId, node, cancellationToken).ConfigureAwait(false);
        foreach (var child in shortcutPages)
        {
            // Shortcut children get a null parent state, so their archived flag comes from the
            // lineage rather than from this node.
            if (!realIds.Contains(child.Id) && await context.IsVisibleAsync(child, null, cancellationToken).ConfigureAwait(false))
                await AppendFlatAsync(context, child, node.Id, null, depth - 1, perLevel, seen, result, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Turns the user's root shortcut records into pages, keeping shortcut order.
    /// </summary>
    private async Task<IReadOnlyList<PageEntity>> LoadRootPagesAsync(long userId, CancellationToken cancellationToken)
    {
        return await PagesOfAsync(await _shortcuts.GetRootsAsync(userId, null, cancellationToken).ConfigureAwait(false), cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task<IReadOnlyList<PageEntity>> LoadShortcutPagesAsync(long userId,
        PageEntity node, CancellationToken cancellationToken)
    {
        if (node.WorkspaceId is null)
            return Array.Empty<PageEntity>();
        // Shortcuts are filtered by user, by the node's workspace, and by the node id.
        return await PagesOfAsync(await _shortcuts.GetUnderAsync(userId, node.WorkspaceId.Value, node.Id, cancellationToken).ConfigureAwait(false),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Fetches the distinct page ids in one batch, then maps each shortcut back to its page in
    /// shortcut order. Shortcuts whose page isn't returned are dropped. Two shortcuts to the same
    /// page produce two entries.
    /// </summary>
    private async Task<IReadOnlyList<PageEntity>> PagesOfAsync(
        IReadOnlyList<UserPageShortcutEntity> shortcuts, CancellationToken cancellationToken)
    {
        if (shortcuts.Count == 0)
            return Array.Empty<PageEntity>();
        var pageItems = await _pages.GetByIdsLightAsync(shortcuts.Select(s => s.PageId).Distinct().ToList(), cancellationToken).ConfigureAwait(false);
        var pagesById = pageItems.ToDictionary(p => p.Id);
        return shortcuts.Select(s => pagesById.TryGetValue(s.PageId, out var page) ? page : null).Where(p => p is not null)!.ToList()!;
    }

    /// <summary>
    /// Changes the given nodes in place. A null Children list becomes an empty list, and removed
    /// nodes take their entire subtree with them.
    /// </summary>
    private static List<PageTreeItemDto> Prune(List<PageTreeItemDto> nodes, HashSet<Guid> ownedWorkspaceIds)
    {
        var result = new List<PageTreeItemDto>();
        foreach (var node in nodes)
        {
            if (node.WorkspaceId is { } workspaceId && ownedWorkspaceIds.Contains(workspaceId))
                continue;
            node.Children = Prune(node.Children ?? new List<PageTreeItemDto>(), ownedWorkspaceIds);
            result.Add(node);
        }
        return result;
    }

    /// <summary>
    /// A null hasChildren falls back to the entity flag. For example, a page with no ArchivedAt
    /// under an archived parent gets Archived true, ArchivedExplicit false and ArchivedInherited
    /// true.
    /// </summary>
    private static PageTreeItemDto ToShared(PageEntity page, Guid? parentId, bool archived, string role,
        bool? hasChildren = null) => new()
    {
        PageId = page.Id,
        Title = page.Title,
        Icon = page.Icon,
        WorkspaceId = page.WorkspaceId,
        ParentId = parentId,
        IsPublic = page.IsPublic,
        HasChildren = hasChildren ?? page.HasChildren,
        ShortUrl = page.ShortUrl,
        Reference = page.Reference,
        UpdatedAt = page.UpdatedAt,
        Archived = archived,
        ArchivedExplicit = page.ArchivedAt is not null,
        ArchivedInherited = archived && page.ArchivedAt is null,
        ArchivedAt = page.ArchivedAt,
        Role = role
    };

    /// <summary>
    /// Holds per-call state for one user and one includeArchived setting. It caches results by page
    /// id and is discarded when the call ends.
    /// </summary>
    private sealed class TreeContext
    {
        private readonly PageTreeService _owner;
        private readonly bool _includeArchived;
        private readonly Dictionary<Guid, PageAccessFacts> _facts = new();
        /// <summary>
        /// Holds the first computed archived state for each page. Later calls for the same page
        /// return it whatever parentArchived they pass.
        /// </summary>
        private readonly Dictionary<Guid, bool> _archived = new();

        public TreeContext(PageTreeService owner, long userId, bool includeArchived)
        {
            _owner = owner;
            UserId = userId;
            _includeArchived = includeArchived;
        }

        public long UserId { get; }

        public async Task<PageAccessFacts> FactsAsync(Guid pageId, CancellationToken cancellationToken)
        {
            if (_facts.TryGetValue(pageId, out var facts))
                return facts;
            facts = await _owner._pages.GetAccessFactsAsync(pageId, UserId, cancellationToken).ConfigureAwait(false);
            _facts[pageId] = facts;
            return facts;
        }

        public async Task<bool> ArchivedAsync(PageEntity page, bool? parentArchived,
            CancellationToken cancellationToken)
        {
            if (_archived.TryGetValue(page.Id, out var archived))
                return archived;
            // If the page's own ArchivedAt is set, no query runs. Otherwise the supplied parent
            // state is used, and only when that is null is the lineage queried.
            archived = page.ArchivedAt is not null
                || (parentArchived ?? await _owner._pages.IsArchivedInLineageAsync(page.Id, false, cancellationToken).ConfigureAwait(false));
            _archived[page.Id] = archived;
            return archived;
        }

        /// <summary>
        /// Checks run in order: deleted, then access, then archived. The archived check is skipped
        /// entirely when archived pages are included.
        /// </summary>
        public async Task<bool> IsVisibleAsync(PageEntity? page, bool? parentArchived,
            CancellationToken cancellationToken)
        {
            if (page is null || page.DeletedAt is not null || page.IsDeleted)
                return false;
            if (!PageAccessService.CanView(await FactsAsync(page.Id, cancellationToken).ConfigureAwait(false)))
                return false;
            return _includeArchived || !await ArchivedAsync(page, parentArchived, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Builds a DTO using the cached archived state and the role derived from the user's access
        /// facts for the page.
        /// </summary>
        public async Task<PageTreeItemDto> SharedAsync(PageEntity page, Guid? parentId,
            bool? parentArchived, CancellationToken cancellationToken)
        {
            var archived = await ArchivedAsync(page, parentArchived, cancellationToken).ConfigureAwait(false);
            var role = PageAccessService.TreeRole(await FactsAsync(page.Id, cancellationToken).ConfigureAwait(false));
            return ToShared(page, parentId, archived, role.ToString());
        }
    }
}
