using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TORTELIO.Pages.Dal.Entities;

namespace TORTELIO.Pages.Dal.Pages;

/// <summary>
/// Force-delete, restore and archive/unarchive of a page's tree. Trash and restore happen
/// within the page's workspace; archive is the cross-workspace hand-over.
/// </summary>
public interface IPageLifecycleRepository
{
    /// <summary>Root and all non-deleted descendants — every archived one included — at any depth.</summary>
    Task<IReadOnlyList<PageEntity>> GetSubtreeAsync (Guid rootId, CancellationToken cancellationToken = default);

    /// <summary>Marks the whole tree as deleted. Matching trash rows come from the application, which knows their paths.</summary>
    Task MarkDeletedAsync (IReadOnlyCollection<Guid> ids, DateTime deletedAt, CancellationToken cancellationToken = default);

    /// <summary>
    /// Brings a trashed tree back.
    /// </summary>
    Task RestoreAsync (IReadOnlyCollection<Guid> ids, CancellationToken cancellationToken = default);

    /// <summary>Deletes the shares granted inside the tree — page roles and share-inherited user shortcuts.</summary>
    Task RemoveSharingAsync (IReadOnlyCollection<Guid> ids, CancellationToken cancellationToken = default);
    /// <summary>
    /// Hard delete of the given ids; trash rows and sharing are separate calls made by the
    /// application.
    /// </summary>
    Task DeleteAsync (IReadOnlyCollection<Guid> ids, CancellationToken cancellationToken = default);
    /// <summary>
    /// Non-deleted siblings under the parent, or the workspace roots when parentId is null, as
    /// input for SetOrderAsync.
    /// </summary>
    Task<IReadOnlyList<Guid>> GetLiveSiblingsAsync (Guid workspaceId, Guid? parentId, CancellationToken cancellationToken = default);
    /// <summary>
    /// List position becomes sort order, so pass the complete sibling set in the desired sequence.
    /// </summary>
    Task SetOrderAsync (IReadOnlyList<Guid> orderedIds, CancellationToken cancellationToken = default);
    /// <summary>
    /// A null parentId makes the page a workspace root; the old and new parents need
    /// RefreshHasChildrenAsync afterwards.
    /// </summary>
    Task SetParentAsync (Guid pageId, Guid? parentId, DateTime updatedAt, CancellationToken cancellationToken = default);
    /// <summary>
    /// Moves the whole given set at once, so a subtree never ends up split across workspaces.
    /// </summary>
    Task SetWorkspaceAsync (IReadOnlyCollection<Guid> ids, Guid workspaceId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Recomputes the has-children flag from the current children after a move, delete or restore.
    /// </summary>
    Task RefreshHasChildrenAsync (Guid pageId, CancellationToken cancellationToken = default);

    /// <summary>Recorded page roles of the pages.</summary>
    Task<IReadOnlyList<(long userId, Guid pageId, string role)>> GetPageRolesAsync (IReadOnlyCollection<Guid> pageIds, CancellationToken cancellationToken = default);
    /// <summary>
    /// The workspace's role cards, read to work out which roles carry over into an archive.
    /// </summary>
    Task<IReadOnlyList<(long userId, string role)>> GetWorkspaceRolesAsync (Guid workspaceId, CancellationToken cancellationToken = default);

    /// <summary>Marks the tree archived and records the carried-over role cards in the same transaction.</summary>
    Task ArchiveAsync (Guid rootId, IReadOnlyCollection<Guid> ids, Guid scopeId, DateTime archivedAt, long? archivedBy, IReadOnlyCollection<(Guid pageId, long userId, string accessLevel)> access, CancellationToken cancellationToken = default);
    /// <summary>
    /// scopeId must match the one given to ArchiveAsync for the same root.
    /// </summary>
    Task UnarchiveAsync (Guid rootId, Guid scopeId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Pushes later siblings along from fromOrder to open a slot for an insert at that position.
    /// </summary>
    Task ShiftOrderAsync (Guid workspaceId, Guid? parentId, int fromOrder, CancellationToken cancellationToken = default);
}
