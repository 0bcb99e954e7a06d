/*
 * Stores forms in the PostgreSQL forms table through helpers inherited from PagesRepositoryBase,
 * with paged, searchable listings of a user's active forms and of a workspace's trash. The two
 * config columns hold text that is either inline JSON or the decimal oid of a large object. Every
 * query that returns forms uses SelectForm, which decodes that text through LobRead. Inserts and
 * changed updates create new large objects through LobWrite. UpdateAsync and DeleteAsync unlink a
 * replaced or removed object only when OrphanLob finds that no other form points at it.
 */
using Dapper;
using TORTELIO.Pages.Dal.Entities;
using TORTELIO.Pages.Dal.Enums;
using TORTELIO.Pages.Dal.Forms;
using TORTELIO.Pages.Dal.Impl.Infrastructure;
using Npgsql;
using NpgsqlTypes;

namespace TORTELIO.Pages.Dal.Impl.Forms;

public sealed class FormRepository(PagesConnectionFactory connectionFactory) : PagesRepositoryBase(connectionFactory), IFormRepository
{
	/// <summary>
	/// There is no deletedat filter, so a soft-deleted form is returned as well; the result is null
	/// when no row has the id.
	/// </summary>
	public Task<FormEntity?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default)
		=> QueryFirstOrDefaultAsync<FormEntity>(SelectForm + " WHERE f.id = @id", new { id }, cancellationToken);

	public Task<bool> ExistsByPublicTokenAsync(string publicToken, CancellationToken cancellationToken = default)
		=> ExecuteScalarAsync<bool>("SELECT EXISTS (SELECT 1 FROM forms WHERE public_token = @publicToken)", new { publicToken }, cancellationToken);

	/// <summary>
	/// Unpaged, and the query has no ORDER BY, so PostgreSQL decides the row order.
	/// </summary>
	public async Task<IReadOnlyList<FormEntity>> GetActiveByUserAsync(long userId, CancellationToken cancellationToken = default)
		=> await QueryAsync<FormEntity>(
			SelectForm + " WHERE f.userid = @userId AND f.deletedat IS NULL",
			new { userId },
			cancellationToken).ConfigureAwait(false);

	/// <summary>
	/// page is zero-based: page 2 with size 20 gives skip 40, which returns rows 41 to 60 of the
	/// sorted list. Total counts every row that matches the filter, ignoring paging.
	/// </summary>
	public async Task<(IReadOnlyList<FormEntity> Items, long Total)> GetActiveByUserPageAsync(
		long userId,
		string? search,
		FormSortMode sort,
		int page,
		int size,
		CancellationToken cancellationToken = default)
	{
		// The long cast keeps page * size from overflowing int before it reaches OFFSET. Both
		// queries share this parameter object.
		var param = new { userId, search, skip = (long)page * size, size };
		// A null search turns the name filter off; the ::text cast gives PostgreSQL a type for a
		// null parameter. strpos on lowercased values is a case-insensitive substring match in
		// which % and _ are plain characters, unlike LIKE. The count query repeats this predicate
		// inline, so a change here must be made there too.
		var whereSql = "f.userid = @userId AND f.deletedat IS NULL AND (@search::text IS NULL OR strpos(lower(f.name), lower(@search::text)) > 0)";
		var items = await QueryAsync<FormEntity>(
			$"{SelectForm} WHERE {whereSql} ORDER BY {OrderBy(sort)} OFFSET @skip LIMIT @size",
			param,
			cancellationToken).ConfigureAwait(false);
		var total = await ExecuteScalarAsync<long>(
			"SELECT count(*) FROM forms f WHERE f.userid = @userId AND f.deletedat IS NULL AND (@search::text IS NULL OR strpos(lower(f.name), lower(@search::text)) > 0)",
			param,
			cancellationToken).ConfigureAwait(false);
		return (items, total);
	}

	/// <summary>
	/// Returns the highest f_order among the user's active forms, with id DESC breaking ties. NULLS
	/// LAST puts unordered forms behind, so null comes back only when the user has no active form
	/// or none of them has an order.
	/// </summary>
	public Task<int?> GetLastOrderAsync(long userId, CancellationToken cancellationToken = default)
		=> QueryFirstOrDefaultAsync<int?>(
			"SELECT f.f_order FROM forms f WHERE f.userid = @userId AND f.deletedat IS NULL" +
			" ORDER BY f.f_order DESC NULLS LAST, f.id DESC LIMIT 1",
			new { userId },
			cancellationToken);

	/// <summary>
	/// Trash is scoped by workspace rather than by user and holds rows with deletedat set, newest
	/// deletion first, with id as the tie-break. Skip and the search filter work as in
	/// GetActiveByUserPageAsync, and the count again repeats the predicate.
	/// </summary>
	public async Task<(IReadOnlyList<FormEntity> Items, long Total)> GetTrashPageAsync(
		Guid workspaceId,
		string? search,
		int page,
		int size,
		CancellationToken cancellationToken = default)
	{
		var param = new { workspaceId, search, skip = (long)page * size, size };
		var whereSql = "f.workspace_id = @workspaceId AND f.deletedat IS NOT NULL" +
			" AND (@search::text IS NULL OR strpos(lower(f.name), lower(@search::text)) > 0)";
		var items = await QueryAsync<FormEntity>(
			$"{SelectForm} WHERE {whereSql} ORDER BY f.deletedat DESC, f.id ASC OFFSET @skip LIMIT @size",
			param,
			cancellationToken).ConfigureAwait(false);
		var total = await ExecuteScalarAsync<long>(
			"SELECT count(*) FROM forms f WHERE f.workspace_id = @workspaceId AND f.deletedat IS NOT NULL" +
			" AND (@search::text IS NULL OR strpos(lower(f.name), lower(@search::text)) > 0)",
			param,
			cancellationToken).ConfigureAwait(false);
		return (items, total);
	}

	public Task InsertAsync(FormEntity form, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(form);
		// Each non-null config becomes a new large object whose oid is stored as text, while a
		// null config stays NULL. The parameter names are bound from form's properties, so they
		// must match FormEntity.
		var sql = $"""
			INSERT INTO forms (id, userid, name, editor_config, ui_config, f_order, icon, parent_id, workspace_id, createdat, updatedat,
					published_at, is_deleted, deletedat, is_public, submit_count, time_limit_enabled, time_limit_seconds, public_lang,
					auth_required, single_submission_only, public_token)
			VALUES (@Id, @UserId, @Name, {LobWrite("@EditorConfig")}, {LobWrite("@UiConfig")}, @Order, @Icon, @ParentId, @WorkspaceId, @CreatedAt, @UpdatedAt,
					@PublishedAt, @IsDeleted, @DeletedAt, @IsPublic, @SubmitCount, @TimeLimitEnabled, @TimeLimitSeconds, @PublicLang,
					@AuthRequired, @SingleSubmissionOnly, @PublicToken)
			""";
		return ExecuteAsync(sql, form, cancellationToken);
	}

	public Task UpdateAsync(FormEntity form, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(form);
		// old captures the row's previous references, and because all CTEs see one snapshot it
		// still holds them after upd runs. A config gets a new large object only when its decoded
		// current content differs from the parameter; IS NOT DISTINCT FROM treats two NULLs as
		// equal, so in that case the reference is kept. The final SELECT unlinks each previous
		// reference that upd changed and that OrphanLob accepts, and count() makes lo_unlink run
		// for each such row. createdat is never changed. When no row has the id, upd is empty and
		// nothing is unlinked.
		var sql = $"""
			WITH old AS (SELECT editor_config AS e, ui_config AS u FROM forms WHERE id = @Id),
			upd AS (UPDATE forms SET userid = @UserId, name = @Name,
					editor_config = CASE WHEN {LobRead("editor_config")} IS NOT DISTINCT FROM @EditorConfig::text THEN editor_config ELSE {LobWrite("@EditorConfig")} END,
					ui_config = CASE WHEN {LobRead("ui_config")} IS NOT DISTINCT FROM @UiConfig::text THEN ui_config ELSE {LobWrite("@UiConfig")} END,
					f_order = @Order,
					icon = @Icon, parent_id = @ParentId, workspace_id = @WorkspaceId, updatedat = @UpdatedAt, published_at = @PublishedAt,
					is_deleted = @IsDeleted, deletedat = @DeletedAt, is_public = @IsPublic, submit_count = @SubmitCount,
					time_limit_enabled = @TimeLimitEnabled, time_limit_seconds = @TimeLimitSeconds, public_lang = @PublicLang,
					auth_required = @AuthRequired, single_submission_only = @SingleSubmissionOnly, public_token = @PublicToken
				WHERE id = @Id
				RETURNING editor_config AS e, ui_config AS u)
				SELECT count(lo_unlink(t.x::bigint::oid)) FROM (
					SELECT old.e AS x FROM old, upd WHERE old.e IS DISTINCT FROM upd.e
					UNION ALL
					SELECT old.u FROM old, upd WHERE old.u IS DISTINCT FROM upd.u) t
				WHERE {OrphanLob("t.x", "@Id")}
			""";
		return ExecuteAsync(sql, form, cancellationToken);
	}

	/// <summary>
	/// Keys that match no form are ignored, and an empty dictionary updates nothing.
	/// </summary>
	public Task UpdateOrdersAsync(IReadOnlyDictionary<Guid, int> orders, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(orders);
		var ids = orders.Keys.ToArray();
		// values is built by walking ids, so index i of both arrays belongs to the same form.
		// unnest with two arrays zips them into (id, ord) rows.
		var values = ids.Select(id => orders[id]).ToArray();
		const string sql = """
			UPDATE forms f SET f_order = o.ord, updatedat = @now
				FROM unnest(@ids, @values) AS o(id, ord)
				WHERE f.id = o.id
			""";
		return ExecuteAsync(sql, new { ids, values, now = DateTime.Now }, cancellationToken);
	}

	/// <summary>
	/// Deletes the row and, from the references it returns, unlinks each config large object that
	/// no other form still points at. Inline JSON and oids with no existing object are left alone.
	/// The deleted id is excluded from OrphanLob's check of other forms.
	/// </summary>
	public Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
		=> ExecuteAsync("WITH del AS (DELETE FROM forms WHERE id = @id RETURNING editor_config AS e, ui_config AS u)" +
			"\n\t\t\t\tSELECT count(lo_unlink(t.x::bigint::oid)) FROM (SELECT e AS x FROM del UNION ALL SELECT u FROM del) t" +
			"\n\t\t\t\tWHERE " + OrphanLob("t.x", "@id"), new { id }, cancellationToken);

	/// <summary>
	/// Like GetByIdAsync, this applies no deletedat or is_public filter.
	/// </summary>
	public Task<FormEntity?> GetByPublicTokenAsync(string publicToken, CancellationToken cancellationToken = default)
		=> QueryFirstOrDefaultAsync<FormEntity>(SelectForm + " WHERE f.public_token = @publicToken", new { publicToken }, cancellationToken);

	// Single UPDATE advances the counter atomically (no read-modify-write race);
	// COALESCE treats a missing counter as zero.
	public Task IncrementSubmitCountAsync(Guid id, CancellationToken cancellationToken = default)
		=> ExecuteAsync("UPDATE forms SET submit_count = coalesce(submit_count, 0) + 1 WHERE id = @id",
			new { id }, cancellationToken);

	// GREATEST clamp keeps the counter from going negative.
	public Task DecrementSubmitCountAsync(Guid id, CancellationToken cancellationToken = default)
		=> ExecuteAsync("UPDATE forms SET submit_count = greatest(coalesce(submit_count, 0) - 1, 0) WHERE id = @id",
			new { id }, cancellationToken);

	/// <summary>
	/// Every mode ends with f.id, so ties always break the same way and OFFSET pages neither repeat
	/// nor skip rows. The default branch, ascending f_order, covers every mode not listed.
	/// </summary>
	private static string OrderBy(FormSortMode sort) => sort switch
	{
		FormSortMode.ORDER_DESC => "f.f_order DESC NULLS LAST, f.createdat DESC NULLS LAST, f.id DESC",
		FormSortMode.NAME_ASC => "f.name ASC NULLS LAST, f.createdat DESC NULLS LAST, f.id ASC",
		FormSortMode.NAME_DESC => "f.name DESC NULLS LAST, f.createdat DESC NULLS LAST, f.id DESC",
		FormSortMode.CREATED_AT_ASC => "f.createdat ASC NULLS LAST, f.id ASC",
		FormSortMode.CREATED_AT_DESC => "f.createdat DESC NULLS LAST, f.id DESC",
		FormSortMode.UPDATED_AT_ASC => "f.updatedat ASC NULLS LAST, f.createdat ASC NULLS LAST, f.id ASC",
		FormSortMode.UPDATED_AT_DESC => "f.updatedat DESC NULLS LAST, f.createdat DESC NULLS LAST, f.id DESC",
		FormSortMode.RESPONSES_COUNT_ASC => "f.submit_count ASC NULLS LAST, f.createdat DESC NULLS LAST, f.id ASC",
		FormSortMode.RESPONSES_COUNT_DESC => "f.submit_count DESC NULLS LAST, f.createdat DESC NULLS LAST, f.id DESC",
		_ => "f.f_order ASC NULLS LAST, f.createdat ASC NULLS LAST, f.id ASC",
	};

	/// <summary>
	/// The aliases match FormEntity property names for mapping. The two Replace calls swap the
	/// plain config columns for LobRead expressions, so each alias still names the decoded text.
	/// They match the fragment as it reads after the alias is filled in, so that text must keep
	/// this exact form. LobRead returns the column unchanged unless it is a digit string within the
	/// oid range that names an existing large object; in that case it returns the object's content
	/// decoded as UTF-8.
	/// </summary>
	private static string FormColumns(string alias)
		=> Cols(
			"{0}.id AS \"Id\", {0}.userid AS \"UserId\", {0}.name AS \"Name\", {0}.editor_config AS \"EditorConfig\", {0}.ui_config AS \"UiConfig\", {0}.f_order AS \"Order\", {0}.icon AS \"Icon\", {0}.parent_id AS \"ParentId\", {0}.workspace_id AS \"WorkspaceId\", {0}.createdat AS \"CreatedAt\", {0}.updatedat AS \"UpdatedAt\", {0}.published_at AS \"PublishedAt\", {0}.is_deleted AS \"IsDeleted\", {0}.deletedat AS \"DeletedAt\", {0}.is_public AS \"IsPublic\", {0}.submit_count AS \"SubmitCount\", {0}.time_limit_enabled AS \"TimeLimitEnabled\", {0}.time_limit_seconds AS \"TimeLimitSeconds\", {0}.public_lang AS \"PublicLang\", {0}.auth_required AS \"AuthRequired\", {0}.single_submission_only AS \"SingleSubmissionOnly\", {0}.public_token AS \"PublicToken\"",
			alias)
		.Replace($"{alias}.editor_config AS \"EditorConfig\"", $"{LobRead($"{alias}.editor_config")} AS \"EditorConfig\"", StringComparison.Ordinal)
		.Replace($"{alias}.ui_config AS \"UiConfig\"", $"{LobRead($"{alias}.ui_config")} AS \"UiConfig\"", StringComparison.Ordinal);

	/// <summary>
	/// Built once from alias f. Callers append WHERE and ORDER BY clauses that use the same alias.
	/// </summary>
	private static readonly string SelectForm = $"SELECT {FormColumns("f")} FROM forms f";

	// Forms written before the LOB migration store inline JSON here; preserve them as-is.
	private static string LobRead(string column) => $$"""
		(CASE
				WHEN {{column}} IS NULL OR {{column}} !~ '^[0-9]{1,10}$' THEN {{column}}
				WHEN {{column}}::bigint > 4294967295 THEN {{column}}
				WHEN NOT EXISTS (SELECT 1 FROM pg_largeobject_metadata lom WHERE lom.oid = {{column}}::bigint::oid) THEN {{column}}
				ELSE convert_from(lo_get({{column}}::bigint::oid), 'UTF8')
			END)
		""";

	/// <summary>
	/// Yields true only when value is a 1 to 10 digit number within the oid range, a large object
	/// with that oid exists, and no form other than formId holds the same text in either config
	/// column. Legacy JSON and NULL give false. The CASE order keeps the bigint and oid casts from
	/// running on values they would fail on, and 4294967295 is the largest oid.
	/// </summary>
	private static string OrphanLob(string value, string formId) => $$"""
		(CASE
				WHEN {{value}} IS NULL OR {{value}} !~ '^[0-9]{1,10}$' THEN false
				WHEN {{value}}::bigint > 4294967295 THEN false
				ELSE EXISTS (SELECT 1 FROM pg_largeobject_metadata lom WHERE lom.oid = {{value}}::bigint::oid)
					AND NOT EXISTS (SELECT 1 FROM forms other WHERE other.id <> {{formId}} AND (other.editor_config = {{value}} OR other.ui_config = {{value}}))
			END)
		""";

	/// <summary>
	/// lo_from_bytea with oid 0 lets the server choose a fresh oid, so each call creates a separate
	/// large object holding the UTF-8 bytes. The oid is cast to text to fit the column.
	/// </summary>
	private static string LobWrite(string parameter) =>
		$"(CASE WHEN {parameter}::text IS NULL THEN NULL ELSE lo_from_bytea(0, convert_to({parameter}::text, 'UTF8'))::text END)";
}
