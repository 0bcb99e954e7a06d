/*
 * Runs the PostgreSQL statements behind a page's lifecycle: reading a subtree, soft deletion and
 * restore, hard deletion, reparenting and sibling ordering, and archiving with per-user access.
 * Every public method except ArchiveAsync makes one call to the base class's query or execute
 * helpers, passing named parameters in an anonymous object; ArchiveAsync makes two calls in
 * sequence. Id sets are sent as arrays and matched with = ANY. Several methods send more than one
 * semicolon-separated statement in a single call. The class declares no fields and keeps no state
 * between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using TORTELIO.Pages.Dal.Entities;
using TORTELIO.Pages.Dal.Impl.Infrastructure;
using TORTELIO.Pages.Dal.Pages;

namespace TORTELIO.Pages.Dal.Impl.Pages;

public sealed class PageLifecycleRepository: PagesRepositoryBase, IPageLifecycleRepository
{
	public PageLifecycleRepository (PagesConnectionFactory connectionFactory): base (connectionFactory) {}

	/// <summary>
	/// Walks down from rootId with a recursive query. The root has depth 0 and each child one more
	/// than its parent. id_path collects the ids already visited, so a cycle in parent_page_id
	/// stops the walk instead of recursing forever. Deleted and archived pages are not filtered
	/// out. Rows come back level by level, then by page_order and id: the root, then its children
	/// at depth 1, then grandchildren. Content is read as NULL through LightColumns.
	/// </summary>
	public Task<IReadOnlyList<PageEntity>> GetSubtreeAsync (Guid rootId, CancellationToken cancellationToken = default)
		=> QueryAsync<PageEntity> ($@"WITH RECURSIVE subtree(id, depth, id_path) AS (
					SELECT p.id, 0, ARRAY[p.id] FROM pages p WHERE p.id = @rootId
					UNION ALL
					SELECT c.id, s.depth + 1, s.id_path || c.id
					FROM pages c JOIN subtree s ON c.parent_page_id = s.id
					WHERE NOT c.id = ANY(s.id_path)
				)
				SELECT {LightColumns ("p")} FROM subtree s JOIN pages p ON p.id = s.id
				ORDER BY s.depth, p.page_order, p.id", new { rootId }, cancellationToken);

	/// <summary>
	/// Soft delete: sets deletedat and is_deleted and also clears is_public. RestoreAsync resets
	/// the first two but does not change is_public.
	/// </summary>
	public Task MarkDeletedAsync (IReadOnlyCollection<Guid> ids, DateTime deletedAt, CancellationToken cancellationToken = default)
		=> ExecuteAsync (
			"UPDATE pages SET deletedat = @deletedAt, is_deleted = true, is_public = false WHERE id = ANY(@ids)",
			new { ids = ToArray (ids), deletedAt }, cancellationToken);

	public Task RestoreAsync (IReadOnlyCollection<Guid> ids, CancellationToken cancellationToken = default)
		=> ExecuteAsync (
			"UPDATE pages SET deletedat = NULL, is_deleted = false WHERE id = ANY(@ids)",
			new { ids = ToArray (ids) }, cancellationToken);

	/// <summary>
	/// Removes the user links to the pages but keeps the page rows. workspace_favorites stores page
	/// ids as text, so it is matched against the string form of each Guid.
	/// </summary>
	public Task RemoveSharingAsync (IReadOnlyCollection<Guid> ids, CancellationToken cancellationToken = default)
		=> ExecuteAsync (@"DELETE FROM user_page_role WHERE page_id = ANY(@ids);
				DELETE FROM user_page_shortcut WHERE page_id = ANY(@ids);
				DELETE FROM user_favorites WHERE page_id = ANY(@ids);
				DELETE FROM page_favorite WHERE page_id = ANY(@ids);
				DELETE FROM workspace_favorites WHERE favorites = ANY(@textIds);",
			new { ids = ToArray (ids), textIds = ids.Select (id => id.ToString ()).ToArray () }, cancellationToken);

	/// <summary>
	/// Hard deletes the given rows together with their favorites and pins. Each page's own
	/// parent_page_id is nulled before its row is deleted. user_page_role and user_page_shortcut
	/// are not touched here; RemoveSharingAsync clears them.
	/// </summary>
	public Task DeleteAsync (IReadOnlyCollection<Guid> ids, CancellationToken cancellationToken = default)
		=> ExecuteAsync (@"DELETE FROM user_favorites WHERE page_id = ANY(@ids);
				DELETE FROM page_favorite WHERE page_id = ANY(@ids);
				DELETE FROM workspace_favorites WHERE favorites = ANY(@textIds);
				DELETE FROM page_pins WHERE pageid = ANY(@ids);
				UPDATE pages SET parent_page_id = NULL WHERE id = ANY(@ids);
				DELETE FROM pages WHERE id = ANY(@ids);",
			new { ids = ToArray (ids), textIds = ids.Select (id => id.ToString ()).ToArray () }, cancellationToken);

	/// <summary>
	/// With a parent, the siblings are its non-deleted children and workspaceId is ignored. Without
	/// one, they are the workspace's non-deleted root pages. Pages with no order sort last, and
	/// ties are broken by id.
	/// </summary>
	public Task<IReadOnlyList<Guid>> GetLiveSiblingsAsync (Guid workspaceId, Guid? parentId, CancellationToken cancellationToken = default)
		=> parentId is not null
			? QueryAsync<Guid> (@"SELECT p.id FROM pages p WHERE p.parent_page_id = @parentId AND p.deletedat IS NULL ORDER BY p.page_order ASC NULLS LAST, p.id",
				new { parentId }, cancellationToken)
			: QueryAsync<Guid> (@"SELECT p.id FROM pages p
					WHERE p.workspace_id = @workspaceId AND p.parent_page_id IS NULL AND p.deletedat IS NULL
					ORDER BY p.page_order ASC NULLS LAST, p.id",
				new { workspaceId }, cancellationToken);

	public Task SetOrderAsync (IReadOnlyList<Guid> orderedIds, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull (orderedIds);
		// An empty list returns a completed task without calling the database; a null list throws.
		if (orderedIds.Count == 0) {
			return Task.CompletedTask;
		}

		// Each id's new page_order is its index in the list, so [A, B, C] gives A=0, B=1, C=2. IS
		// DISTINCT FROM skips rows whose order already matches and treats a NULL order as
		// different. Ids that have no row update nothing.
		var ids = orderedIds.ToArray ();
		var orders = Enumerable.Range (0, ids.Length).ToArray ();
		return ExecuteAsync (@"UPDATE pages p SET page_order = o.ord
				FROM unnest(@ids, @orders) AS o(id, ord)
				WHERE p.id = o.id AND p.page_order IS DISTINCT FROM o.ord", new { ids, orders }, cancellationToken);
	}

	/// <summary>
	/// Only the parent link and updatedat change. has_children on the old and new parent is
	/// recomputed only by RefreshHasChildrenAsync.
	/// </summary>
	public Task SetParentAsync (Guid pageId, Guid? parentId, DateTime updatedAt, CancellationToken cancellationToken = default)
		=> ExecuteAsync (@"UPDATE pages SET parent_page_id = @parentId, updatedat = @updatedAt WHERE id = @pageId",
			new { pageId, parentId, updatedAt }, cancellationToken);

	public Task SetWorkspaceAsync (IReadOnlyCollection<Guid> ids, Guid workspaceId, CancellationToken cancellationToken = default)
		=> ExecuteAsync (@"UPDATE pages SET workspace_id = @workspaceId WHERE id = ANY(@ids)",
			new { ids = ToArray (ids), workspaceId }, cancellationToken);

	/// <summary>
	/// Sets has_children from whether any non-deleted child exists. A parent whose children are all
	/// soft deleted therefore reads false.
	/// </summary>
	public Task RefreshHasChildrenAsync (Guid pageId, CancellationToken cancellationToken = default)
		=> ExecuteAsync (@"UPDATE pages p SET has_children = EXISTS (
					SELECT 1 FROM pages c WHERE c.parent_page_id = p.id AND c.deletedat IS NULL)
				WHERE p.id = @pageId", new { pageId }, cancellationToken);

	public Task<IReadOnlyList<(long userId, Guid pageId, string role)>> GetPageRolesAsync (
		IReadOnlyCollection<Guid> pageIds, CancellationToken cancellationToken = default)
		=> QueryAsync<(long, Guid, string)> (
			@"SELECT r.user_id, r.page_id, r.role FROM user_page_role r WHERE r.page_id = ANY(@ids)",
			new { ids = ToArray (pageIds) }, cancellationToken);

	public Task<IReadOnlyList<(long userId, string role)>> GetWorkspaceRolesAsync (Guid workspaceId, CancellationToken cancellationToken = default)
		=> QueryAsync<(long, string)> (
			@"SELECT r.user_id, r.role FROM user_workspace_roles r WHERE r.workspace_id = @workspaceId ORDER BY r.id",
			new { workspaceId }, cancellationToken);

	/// <summary>
	/// First, every page in ids gets archive_scope_id, while archived_at and archived_by are set on
	/// rootId alone. Then, if access is non-empty, one access row per entry is upserted for the
	/// scope. An existing (page, scope, user) row keeps its key and takes the new level.
	/// </summary>
	public async Task ArchiveAsync (Guid rootId, IReadOnlyCollection<Guid> ids, Guid scopeId, DateTime archivedAt, long? archivedBy,
		IReadOnlyCollection<(Guid pageId, long userId, string accessLevel)> access, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull (access);

		await ExecuteAsync (@"UPDATE pages SET archive_scope_id = @scopeId WHERE id = ANY(@ids);
				UPDATE pages SET archived_at = @archivedAt, archived_by = @archivedBy WHERE id = @rootId;",
			new { ids = ToArray (ids), scopeId, rootId, archivedAt = AsTimestampTz (archivedAt), archivedBy },
			cancellationToken).ConfigureAwait (false);

		if (access.Count == 0) {
			return;
		}

		await ExecuteAsync (@"INSERT INTO page_archive_access (page_id, archive_scope_id, user_id, access_level)
				SELECT a.page_id, @scopeId, a.user_id, a.access_level
				FROM unnest(@pageIds, @userIds, @levels) AS a(page_id, user_id, access_level)
				ON CONFLICT (page_id, archive_scope_id, user_id) DO UPDATE SET access_level = EXCLUDED.access_level",
			new {
				scopeId,
				pageIds = access.Select (a => a.pageId).ToArray (),
				userIds = access.Select (a => a.userId).ToArray (),
				levels = access.Select (a => a.accessLevel).ToArray (),
			}, cancellationToken).ConfigureAwait (false);
	}

	/// <summary>
	/// Undoes an archive by scope rather than by a list of ids. Every page carrying scopeId is
	/// released, the root's archive stamp is cleared and the scope's access rows are deleted.
	/// </summary>
	public Task UnarchiveAsync (Guid rootId, Guid scopeId, CancellationToken cancellationToken = default)
		=> ExecuteAsync (@"UPDATE pages SET archive_scope_id = NULL WHERE archive_scope_id = @scopeId;
				UPDATE pages SET archived_at = NULL, archived_by = NULL WHERE id = @rootId;
				DELETE FROM page_archive_access WHERE archive_scope_id = @scopeId;",
			new { rootId, scopeId }, cancellationToken);

	/// <summary>
	/// Opens a slot at fromOrder among the live siblings, chosen as in GetLiveSiblingsAsync. With
	/// fromOrder 2, orders 0,1,2,3 become 0,1,3,4. Rows whose page_order is NULL are not shifted.
	/// </summary>
	public Task ShiftOrderAsync (Guid workspaceId, Guid? parentId, int fromOrder, CancellationToken cancellationToken = default)
		=> parentId is not null
			? ExecuteAsync (@"UPDATE pages SET page_order = page_order + 1 WHERE parent_page_id = @parentId AND deletedat IS NULL AND page_order >= @fromOrder",
				new { parentId, fromOrder }, cancellationToken)
			: ExecuteAsync (@"UPDATE pages SET page_order = page_order + 1
					WHERE workspace_id = @workspaceId AND parent_page_id IS NULL AND deletedat IS NULL AND page_order >= @fromOrder",
				new { workspaceId, fromOrder }, cancellationToken);

	/// <summary>Page select list for the tree queries, with the content column replaced by NULL.</summary>
	private static string LightColumns (string alias)
		=> Cols ("{0}.id AS \"Id\", {0}.title AS \"Title\", {0}.icon AS \"Icon\", {0}.coverpictureurl AS \"CoverPictureUrl\", {0}.content AS \"Content\", {0}.path AS \"Path\", {0}.createdat AS \"CreatedAt\", {0}.updatedat AS \"UpdatedAt\", {0}.workspace_id AS \"WorkspaceId\", {0}.verticalposition AS \"VerticalPosition\", {0}.reference AS \"Reference\", {0}.font AS \"Font\", {0}.smalltext AS \"SmallText\", {0}.fullwidth AS \"FullWidth\", {0}.lock AS \"Lock\", {0}.parent_page_id AS \"ParentPageId\", {0}.page_order AS \"Order\", {0}.version_seq AS \"VersionSeq\", {0}.deletedat AS \"DeletedAt\", {0}.archived_at AS \"ArchivedAt\", {0}.archived_by AS \"ArchivedBy\", {0}.archive_scope_id AS \"ArchiveScopeId\", {0}.detached_parent_page_id AS \"DetachedParentPageId\", {0}.detached_parent_order AS \"DetachedParentOrder\", {0}.is_public AS \"IsPublic\", COALESCE({0}.is_crypted, false) AS \"IsCrypted\", {0}.has_children AS \"HasChildren\", COALESCE({0}.is_deleted, false) AS \"IsDeleted\", {0}.short_url AS \"ShortUrl\", {0}.public_lang AS \"PublicLang\"", alias)
				.Replace ($"{alias}.content AS \"Content\"", "NULL::jsonb AS \"Content\"", System.StringComparison.Ordinal);
}
