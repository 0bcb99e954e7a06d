/*
 * Reads and writes page rows and their favorites in PostgreSQL through Dapper helpers inherited
 * from PagesRepositoryBase. Full reads use SelectPage, while "light" reads use LightColumns, which
 * returns the same column aliases but a null Content. Inserts and updates both bind parameters
 * through PageParameters, which adds the ArchivedAtUtc value that the SQL expects. Tree queries
 * walk parent_page_id upward with recursive CTEs that carry an id_path array, so a parent cycle
 * stops the walk. Paged reads turn page and size into OFFSET and LIMIT.
 */
using System.Data;
using Dapper;
using TORTELIO.Pages.Dal.Entities;
using TORTELIO.Pages.Dal.Impl.Infrastructure;
using TORTELIO.Pages.Dal.Pages;

namespace TORTELIO.Pages.Dal.Impl.Pages;

public sealed class PageRepository : PagesRepositoryBase, IPageRepository
{
	private const string PageValues = "title = @Title, icon = @Icon, coverpictureurl = @CoverPictureUrl, content = @Content, path = @Path,\n"
		+ "\t\t\tcreatedat = @CreatedAt, updatedat = @UpdatedAt, workspace_id = @WorkspaceId, verticalposition = @VerticalPosition,\n"
		+ "\t\t\treference = @Reference, font = @Font, smalltext = @SmallText, fullwidth = @FullWidth, lock = @Lock,\n"
		+ "\t\t\tparent_page_id = @ParentPageId, page_order = @Order, version_seq = @VersionSeq, deletedat = @DeletedAt,\n"
		+ "\t\t\tarchived_at = @ArchivedAtUtc, archived_by = @ArchivedBy, archive_scope_id = @ArchiveScopeId,\n"
		+ "\t\t\tdetached_parent_page_id = @DetachedParentPageId, detached_parent_order = @DetachedParentOrder,\n"
		+ "\t\t\tis_public = @IsPublic, is_crypted = @IsCrypted, has_children = @HasChildren, is_deleted = @IsDeleted,\n"
		+ "\t\t\tshort_url = @ShortUrl, public_lang = @PublicLang";

	/// <summary>
	/// Full-row projection, content included. Columns are written against a {0} placeholder and
	/// paired with alias "p", the alias the FROM clause declares. COALESCE turns a null is_crypted
	/// or is_deleted into false.
	/// </summary>
	private static readonly string SelectPage =
		"SELECT " + Cols(
			"{0}.id AS \"Id\", {0}.title AS \"Title\", {0}.icon AS \"Icon\", {0}.coverpictureurl AS \"CoverPictureUrl\", "
			+ "{0}.content AS \"Content\", {0}.path AS \"Path\", {0}.createdat AS \"CreatedAt\", {0}.updatedat AS \"UpdatedAt\", "
			+ "{0}.workspace_id AS \"WorkspaceId\", {0}.verticalposition AS \"VerticalPosition\", {0}.reference AS \"Reference\", "
			+ "{0}.font AS \"Font\", {0}.smalltext AS \"SmallText\", {0}.fullwidth AS \"FullWidth\", {0}.lock AS \"Lock\", "
			+ "{0}.parent_page_id AS \"ParentPageId\", {0}.page_order AS \"Order\", {0}.version_seq AS \"VersionSeq\", "
			+ "{0}.deletedat AS \"DeletedAt\", {0}.archived_at AS \"ArchivedAt\", {0}.archived_by AS \"ArchivedBy\", "
			+ "{0}.archive_scope_id AS \"ArchiveScopeId\", {0}.detached_parent_page_id AS \"DetachedParentPageId\", "
			+ "{0}.detached_parent_order AS \"DetachedParentOrder\", {0}.is_public AS \"IsPublic\", "
			+ "COALESCE({0}.is_crypted, false) AS \"IsCrypted\", {0}.has_children AS \"HasChildren\", "
			+ "COALESCE({0}.is_deleted, false) AS \"IsDeleted\", {0}.short_url AS \"ShortUrl\", {0}.public_lang AS \"PublicLang\"",
			"p") + " FROM pages p";

	public PageRepository(PagesConnectionFactory connectionFactory)
		: base(connectionFactory)
	{
	}

	public Task<PageEntity?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default)
		=> QueryFirstOrDefaultAsync<PageEntity>(SelectPage + " WHERE p.id = @id", new { id }, cancellationToken);

	/// <summary>
	/// FOR UPDATE locks the returned row until the surrounding transaction ends, so it only holds
	/// the row if the caller's connection is in a transaction.
	/// </summary>
	public Task<PageEntity?> GetForUpdateAsync(Guid id, CancellationToken cancellationToken = default)
		=> QueryFirstOrDefaultAsync<PageEntity>(SelectPage + " WHERE p.id = @id FOR UPDATE", new { id }, cancellationToken);

	public async Task<Guid> InsertAsync(PageEntity page, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(page);
		// An empty id is replaced in place, so the caller's entity carries the generated id after
		// the call as well as receiving it as the result.
		if (page.Id == Guid.Empty)
		{
			page.Id = Guid.NewGuid();
		}

		const string sql = "INSERT INTO pages (id, title, icon, coverpictureurl, content, path, createdat, updatedat, workspace_id,\n"
			+ "\t\t\t\t\tverticalposition, reference, font, smalltext, fullwidth, lock, parent_page_id, page_order, version_seq,\n"
			+ "\t\t\t\t\tdeletedat, archived_at, archived_by, archive_scope_id, detached_parent_page_id, detached_parent_order,\n"
			+ "\t\t\t\t\tis_public, is_crypted, has_children, is_deleted, short_url, public_lang)\n"
			+ "\t\t\t\tVALUES (@Id, @Title, @Icon, @CoverPictureUrl, @Content, @Path, @CreatedAt, @UpdatedAt, @WorkspaceId,\n"
			+ "\t\t\t\t\t@VerticalPosition, @Reference, @Font, @SmallText, @FullWidth, @Lock, @ParentPageId, @Order, @VersionSeq,\n"
			+ "\t\t\t\t\t@DeletedAt, @ArchivedAtUtc, @ArchivedBy, @ArchiveScopeId, @DetachedParentPageId, @DetachedParentOrder,\n"
			+ "\t\t\t\t\t@IsPublic, @IsCrypted, @HasChildren, @IsDeleted, @ShortUrl, @PublicLang)";
		// @ArchivedAtUtc is not a PageEntity property; PageParameters adds it, and without it the
		// insert would lack that parameter.
		await ExecuteAsync(sql, PageParameters(page), cancellationToken).ConfigureAwait(false);
		return page.Id;
	}

	public Task UpdateAsync(PageEntity page, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(page);
		// Every column in PageValues is overwritten from the entity, so callers must load the full
		// row (not a light one with null Content) before updating.
		const string sql = "UPDATE pages SET " + PageValues + " WHERE id = @Id";
		return ExecuteAsync(sql, PageParameters(page), cancellationToken);
	}

	public Task<IReadOnlyList<PageEntity>> GetByWorkspaceIdLightAsync(Guid workspaceId, CancellationToken cancellationToken = default)
	{
		var sql = "SELECT " + LightColumns("p") + " FROM pages p WHERE p.workspace_id = @workspaceId";
		return QueryAsync<PageEntity>(sql, new { workspaceId }, cancellationToken);
	}

	public async Task<IReadOnlyDictionary<Guid, IReadOnlyList<string>>> GetPageFavoritesAsync(
		IReadOnlyCollection<Guid> pageIds,
		CancellationToken cancellationToken = default)
	{
		// one query for all pages, favorites grouped per page in insertion (physical row) order
		var rows = await QueryAsync<(Guid PageId, string Favorite)>(
			"SELECT page_id, favorite FROM page_favorite WHERE page_id = ANY(@ids) ORDER BY ctid",
			new { ids = ToArray(pageIds) },
			cancellationToken).ConfigureAwait(false);
		// Pages with no favorites get no key in the dictionary, so callers must treat a missing
		// key as an empty list.
		return rows.GroupBy(r => r.PageId).ToDictionary(
			g => g.Key,
			g => (IReadOnlyList<string>)g.Select(r => r.Favorite).ToList());
	}

	public Task<IReadOnlyList<PageEntity>> GetByIdsLightAsync(IReadOnlyCollection<Guid> ids, CancellationToken cancellationToken = default)
	{
		var sql = "SELECT " + LightColumns("p") + " FROM pages p WHERE p.id = ANY(@ids)";
		return QueryAsync<PageEntity>(sql, new { ids = ToArray(ids) }, cancellationToken);
	}

	public Task<IReadOnlyList<PageEntity>> GetChildrenLightAsync(
		Guid parentId,
		int page,
		int? size,
		CancellationToken cancellationToken = default)
	{
		// Soft-deleted children are excluded. Ordering falls back to id, so children with equal or
		// null page_order keep a stable order across pages.
		var sql = "SELECT " + LightColumns("p") + " FROM pages p\n"
			+ "\t\t\t\tWHERE p.parent_page_id = @parentId AND p.deletedat IS NULL\n"
			+ "\t\t\t\tORDER BY p.page_order ASC NULLS LAST, p.id\n"
			+ "\t\t\t\tOFFSET @skip LIMIT @take";
		// size == null means unpaged
		return QueryAsync<PageEntity>(sql, new { parentId, skip = size is { } sz ? (long)page * sz : 0L, take = (long?)size }, cancellationToken);
	}

	public Task<IReadOnlyList<PageEntity>> GetWorkspaceRootsLightAsync(
		Guid workspaceId,
		string sortBy,
		bool ascending,
		int page,
		int size,
		CancellationToken cancellationToken = default)
	{
		// The switch is the only source of the ORDER BY column, because sortBy is never placed in
		// the SQL text; a null sortBy sorts by page_order, and any unlisted name throws.
		var sortColumn = (sortBy ?? "order") switch
		{
			"order" => "p.page_order",
			"title" => "p.title",
			"createdAt" => "p.createdat",
			"updatedAt" => "p.updatedat",
			"deletedAt" => "p.deletedat",
			"id" => "p.id",
			"reference" => "p.reference",
			"path" => "p.path",
			"icon" => "p.icon",
			_ => throw new ArgumentException($"No property '{sortBy}' found for type 'Page'", nameof(sortBy))
		};
		var direction = ascending ? "ASC" : "DESC";
		var sql = $"SELECT {LightColumns("p")} FROM pages p\n"
			+ "\t\t\t\tWHERE p.workspace_id = @workspaceId AND p.parent_page_id IS NULL AND p.deletedat IS NULL\n"
			+ $"\t\t\t\tORDER BY {sortColumn} {direction} NULLS LAST\n"
			+ "\t\t\t\tOFFSET @skip LIMIT @size";
		// page 3 with size 20 skips 60 rows; unlike GetChildrenLightAsync, size is required here.
		return QueryAsync<PageEntity>(sql, new { workspaceId, skip = (long)page * size, size }, cancellationToken);
	}

	/// <summary>
	/// Returns the highest non-null page_order among live siblings, or null when there are none or
	/// all orders are null. The parent branch filters only by parent_page_id, and the root branch
	/// filters by workspace.
	/// </summary>
	public Task<int?> GetLastOrderAsync(Guid workspaceId, Guid? parentId, CancellationToken cancellationToken = default)
	{
		const string sql = "SELECT p.page_order FROM pages p WHERE p.parent_page_id = @parentId AND p.deletedat IS NULL ORDER BY p.page_order DESC NULLS LAST LIMIT 1";
		const string sqlNoParent = "SELECT p.page_order FROM pages p\n"
			+ "\t\t\t\t\tWHERE p.workspace_id = @workspaceId AND p.parent_page_id IS NULL AND p.deletedat IS NULL\n"
			+ "\t\t\t\t\tORDER BY p.page_order DESC NULLS LAST LIMIT 1";
		return parentId is { } parent
			? QueryFirstOrDefaultAsync<int?>(sql, new { parentId = parent }, cancellationToken)
			: QueryFirstOrDefaultAsync<int?>(sqlNoParent, new { workspaceId }, cancellationToken);
	}

	/// <summary>
	/// A null query becomes an empty string before binding, and the title filter is applied in
	/// every case.
	/// </summary>
	public async Task<(IReadOnlyList<PageEntity> Items, long TotalCount)> GetTrashPageAsync(
		Guid workspaceId,
		string query,
		int page,
		int size,
		CancellationToken cancellationToken = default)
	{
		// query is matched case-insensitively by substring, ordered deletedat DESC, id ASC
		var where = "p.workspace_id = @workspaceId AND p.deletedat IS NOT NULL AND strpos(lower(p.title), lower(@query::text)) > 0";
		var param = new { workspaceId, query = query ?? string.Empty, skip = (long)page * size, size };
		var sql = $"SELECT {LightColumns("p")} FROM pages p WHERE {where} ORDER BY p.deletedat DESC NULLS LAST, p.id ASC OFFSET @skip LIMIT @size";
		var countSql = "SELECT count(*) FROM pages p WHERE " + where;
		// Items and total run as two separate queries with the same parameters; the total counts
		// every match, not just the returned page.
		var items = await QueryAsync<PageEntity>(sql, param, cancellationToken).ConfigureAwait(false);
		var total = await ExecuteScalarAsync<long>(countSql, param, cancellationToken).ConfigureAwait(false);
		return (items, total);
	}

	public async Task<(IReadOnlyList<PageEntity> Items, long TotalCount)> GetWorkspaceTrashPageAsync(
		Guid workspaceId,
		string query,
		int page,
		int size,
		CancellationToken cancellationToken = default)
	{
		// Unlike GetTrashPageAsync, a null or empty query drops the title filter entirely and
		// lists every deleted page in the workspace.
		var where = string.IsNullOrEmpty(query)
			? "p.workspace_id = @workspaceId AND p.deletedat IS NOT NULL"
			: "p.workspace_id = @workspaceId AND p.deletedat IS NOT NULL AND strpos(lower(p.title), lower(@query::text)) > 0";
		var param = new { workspaceId, query = query ?? string.Empty, skip = (long)page * size, size };
		var sql = $"SELECT {LightColumns("p")} FROM pages p WHERE {where} ORDER BY p.deletedat DESC NULLS LAST, p.id ASC OFFSET @skip LIMIT @size";
		var countSql = "SELECT count(*) FROM pages p WHERE " + where;
		var items = await QueryAsync<PageEntity>(sql, param, cancellationToken).ConfigureAwait(false);
		var total = await ExecuteScalarAsync<long>(countSql, param, cancellationToken).ConfigureAwait(false);
		return (items, total);
	}

	public Task<PageAccessFacts> GetAccessFactsAsync(Guid pageId, long userId, CancellationToken cancellationToken = default)
	{
		// lineage starts at the page (depth 0) and adds one parent per step. The id_path check
		// stops the walk when a parent is already on the path. FROM (SELECT 1) LEFT JOIN pages
		// yields exactly one row even for a missing page, with PageExists false and the other
		// page-derived fields null. PageRole comes from the nearest page in the lineage that has a
		// role for the user. WorkspaceRole and ArchivedAccess take the lowest-id match.
		// ArchivedAccess is null when the page has no archive scope, because the equality on a
		// null scope never matches.
		const string sql = "WITH RECURSIVE lineage(id, parent_page_id, workspace_id, depth, id_path) AS (\n"
			+ "\t\t\t\t\tSELECT p.id, p.parent_page_id, p.workspace_id, 0, ARRAY[p.id] FROM pages p WHERE p.id = @pageId\n"
			+ "\t\t\t\t\tUNION ALL\n"
			+ "\t\t\t\t\tSELECT parent.id, parent.parent_page_id, parent.workspace_id, child.depth + 1, child.id_path || parent.id\n"
			+ "\t\t\t\t\tFROM pages parent JOIN lineage child ON child.parent_page_id = parent.id\n"
			+ "\t\t\t\t\tWHERE NOT parent.id = ANY(child.id_path)\n"
			+ "\t\t\t\t)\n"
			+ "\t\t\t\tSELECT\n"
			+ "\t\t\t\t\tEXISTS (SELECT 1 FROM lineage WHERE depth = 0) AS \"PageExists\",\n"
			+ "\t\t\t\t\tEXISTS (SELECT 1 FROM users u WHERE u.id = @userId) AS \"UserExists\",\n"
			+ "\t\t\t\t\t(SELECT r.role FROM user_workspace_roles r\n"
			+ "\t\t\t\t\t\tWHERE r.user_id = @userId AND r.workspace_id = (SELECT workspace_id FROM lineage WHERE depth = 0)\n"
			+ "\t\t\t\t\t\tORDER BY r.id LIMIT 1) AS \"WorkspaceRole\",\n"
			+ "\t\t\t\t\t(SELECT upr.role FROM lineage l JOIN user_page_role upr ON upr.page_id = l.id AND upr.user_id = @userId\n"
			+ "\t\t\t\t\t\tORDER BY l.depth LIMIT 1) AS \"PageRole\",\n"
			+ "\t\t\t\t\tp.archive_scope_id AS \"ArchiveScopeId\",\n"
			+ "\t\t\t\t\t(SELECT a.access_level FROM page_archive_access a\n"
			+ "\t\t\t\t\t\tWHERE a.page_id = p.id AND a.archive_scope_id = p.archive_scope_id AND a.user_id = @userId\n"
			+ "\t\t\t\t\t\tORDER BY a.id LIMIT 1) AS \"ArchivedAccess\"\n"
			+ "\t\t\t\tFROM (SELECT 1) one LEFT JOIN pages p ON p.id = @pageId";
		return QueryFirstOrDefaultAsync<PageAccessFacts>(sql, new { pageId, userId }, cancellationToken);
	}

	public Task<bool> IsArchivedInLineageAsync(Guid pageId, bool includeSelf, CancellationToken cancellationToken = default)
	{
		// Walks from the page up through its ancestors with the same cycle guard. When includeSelf
		// is false, only strict ancestors count, so an archived page with unarchived ancestors
		// gives false. A missing page gives false.
		const string sql = "WITH RECURSIVE ancestors(id, parent_page_id, archived_at, id_path) AS (\n"
			+ "\t\t\t\t\tSELECT p.id, p.parent_page_id, p.archived_at, ARRAY[p.id] FROM pages p WHERE p.id = @pageId\n"
			+ "\t\t\t\t\tUNION ALL\n"
			+ "\t\t\t\t\tSELECT parent.id, parent.parent_page_id, parent.archived_at, child.id_path || parent.id\n"
			+ "\t\t\t\t\tFROM pages parent JOIN ancestors child ON child.parent_page_id = parent.id\n"
			+ "\t\t\t\t\tWHERE NOT parent.id = ANY(child.id_path)\n"
			+ "\t\t\t\t)\n"
			+ "\t\t\t\tSELECT EXISTS (SELECT 1 FROM ancestors WHERE archived_at IS NOT NULL AND (@includeSelf OR id <> @pageId))";
		return ExecuteScalarAsync<bool>(sql, new { pageId, includeSelf }, cancellationToken);
	}

	public Task SetHasChildrenAsync(Guid pageId, bool hasChildren, CancellationToken cancellationToken = default)
		=> ExecuteAsync("UPDATE pages SET has_children = @hasChildren WHERE id = @pageId", new { pageId, hasChildren }, cancellationToken);

	/// <summary>
	/// Replaces the whole list. The existing rows are deleted first, and an empty list therefore
	/// just clears the page's favorites.
	/// </summary>
	public async Task SetPageFavoritesAsync(Guid pageId, IReadOnlyList<string> favorites, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(favorites);
		await ExecuteAsync("DELETE FROM page_favorite WHERE page_id = @pageId", new { pageId }, cancellationToken).ConfigureAwait(false);
		if (favorites.Count == 0)
		{
			return;
		}

		// one set-based insert in list order; WITH ORDINALITY preserves the ordering the read-back returns
		await ExecuteAsync(
			"INSERT INTO page_favorite (page_id, favorite) SELECT @pageId, f FROM unnest(@values) WITH ORDINALITY AS t(f, n) ORDER BY n",
			new { pageId, values = ToArray(favorites) },
			cancellationToken).ConfigureAwait(false);
	}

	public Task TouchAsync(Guid pageId, DateTime updatedAt, CancellationToken cancellationToken = default)
		=> ExecuteAsync("UPDATE pages SET updatedat = @updatedAt WHERE id = @pageId", new { pageId, updatedAt }, cancellationToken);

	/// <summary>
	/// Null comes back both for a root page and for an id with no row, so the result cannot tell
	/// them apart.
	/// </summary>
	public Task<Guid?> GetParentIdAsync(Guid pageId, CancellationToken cancellationToken = default)
		=> QueryFirstOrDefaultAsync<Guid?>("SELECT parent_page_id FROM pages WHERE id = @pageId", new { pageId }, cancellationToken);

	/// <summary>
	/// Unlike GetChildrenLightAsync, this includes soft-deleted children and is unpaged.
	/// </summary>
	public Task<IReadOnlyList<PageEntity>> GetAllChildrenLightAsync(Guid parentId, CancellationToken cancellationToken = default)
	{
		var sql = "SELECT " + LightColumns("p") + " FROM pages p WHERE p.parent_page_id = @parentId ORDER BY p.page_order, p.id";
		return QueryAsync<PageEntity>(sql, new { parentId }, cancellationToken);
	}

	/// <summary>
	/// LIMIT 1 returns one row even if several pages share a short URL, with no ordering to choose
	/// among them.
	/// </summary>
	public Task<PageEntity?> GetByShortUrlAsync(string shortUrl, CancellationToken cancellationToken = default)
		=> QueryFirstOrDefaultAsync<PageEntity>(SelectPage + " WHERE p.short_url = @shortUrl LIMIT 1", new { shortUrl }, cancellationToken);

	public Task<IReadOnlyList<PageEntity>> GetAncestorsLightAsync(Guid pageId, CancellationToken cancellationToken = default)
	{
		// ancestors ordered depth ascending (nearest first), cycle-guarded
		var sql = "WITH RECURSIVE ancestors(id, parent_page_id, depth, id_path) AS (\n"
			+ "\t\t\t\t\tSELECT p.id, p.parent_page_id, 0, ARRAY[p.id] FROM pages p WHERE p.id = @pageId\n"
			+ "\t\t\t\t\tUNION ALL\n"
			+ "\t\t\t\t\tSELECT parent.id, parent.parent_page_id, child.depth + 1, child.id_path || parent.id\n"
			+ "\t\t\t\t\tFROM pages parent JOIN ancestors child ON child.parent_page_id = parent.id\n"
			+ "\t\t\t\t\tWHERE NOT parent.id = ANY(child.id_path)\n"
			+ "\t\t\t\t)\n"
			+ "\t\t\t\tSELECT " + LightColumns("p") + " FROM ancestors a JOIN pages p ON p.id = a.id\n"
			+ "\t\t\t\tWHERE a.depth > 0\n"
			+ "\t\t\t\tORDER BY a.depth";
		return QueryAsync<PageEntity>(sql, new { pageId }, cancellationToken);
	}

	public Task<IReadOnlyList<string>> GetFilesUsedByPublicPagesAsync(
		IReadOnlyCollection<string> fileIds,
		Guid exceptPageId,
		CancellationToken cancellationToken = default)
	{
		// Returns the input ids that occur as substrings in the content text or cover picture URL
		// of some other page that is public, not deleted and not archived. The id is matched
		// against lowercased columns, and a repeated input id is returned once per occurrence.
		const string sql = "SELECT f FROM unnest(@ids::text[]) AS f\n"
			+ "\t\t\t\tWHERE EXISTS (\n"
			+ "\t\t\t\t\tSELECT 1 FROM pages p\n"
			+ "\t\t\t\t\tWHERE p.is_public AND p.deletedat IS NULL AND p.archive_scope_id IS NULL AND p.id <> @exceptPageId\n"
			+ "\t\t\t\t\t\tAND (strpos(lower(p.content::text), f) > 0 OR strpos(lower(coalesce(p.coverpictureurl, '')), f) > 0))";
		return QueryAsync<string>(sql, new { ids = ToArray(fileIds), exceptPageId }, cancellationToken);
	}

	private static DynamicParameters PageParameters(PageEntity page)
	{
		var p = new DynamicParameters(page);
		p.Add("ArchivedAtUtc", AsTimestampTz(page.ArchivedAt));
		return p;
	}

	/// <summary>
	/// Same aliases as SelectPage, so light and full rows map onto PageEntity alike. The Replace
	/// swaps the content column for NULL::jsonb; it matches the exact text "alias.content AS
	/// \"Content\"" as produced from the template, and if that text changes the replacement
	/// silently does nothing and the content column would be read in full.
	/// </summary>
	private static string LightColumns(string alias)
		=> Cols(
			"{0}.id AS \"Id\", {0}.title AS \"Title\", {0}.icon AS \"Icon\", {0}.coverpictureurl AS \"CoverPictureUrl\", {0}.content AS \"Content\", "
			+ "{0}.path AS \"Path\", {0}.createdat AS \"CreatedAt\", {0}.updatedat AS \"UpdatedAt\", {0}.workspace_id AS \"WorkspaceId\", "
			+ "{0}.verticalposition AS \"VerticalPosition\", {0}.reference AS \"Reference\", {0}.font AS \"Font\", {0}.smalltext AS \"SmallText\", "
			+ "{0}.fullwidth AS \"FullWidth\", {0}.lock AS \"Lock\", {0}.parent_page_id AS \"ParentPageId\", {0}.page_order AS \"Order\", "
			+ "{0}.version_seq AS \"VersionSeq\", {0}.deletedat AS \"DeletedAt\", {0}.archived_at AS \"ArchivedAt\", {0}.archived_by AS \"ArchivedBy\", "
			+ "{0}.archive_scope_id AS \"ArchiveScopeId\", {0}.detached_parent_page_id AS \"DetachedParentPageId\", "
			+ "{0}.detached_parent_order AS \"DetachedParentOrder\", {0}.is_public AS \"IsPublic\", COALESCE({0}.is_crypted, false) AS \"IsCrypted\", "
			+ "{0}.has_children AS \"HasChildren\", COALESCE({0}.is_deleted, false) AS \"IsDeleted\", {0}.short_url AS \"ShortUrl\", {0}.public_lang AS \"PublicLang\"",
			alias).Replace($"{alias}.content AS \"Content\"", "NULL::jsonb AS \"Content\"", StringComparison.Ordinal);
}
