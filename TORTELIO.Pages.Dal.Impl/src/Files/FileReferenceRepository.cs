using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TORTELIO.Pages.Dal.Files;
using TORTELIO.Pages.Dal.Impl.Infrastructure;

namespace TORTELIO.Pages.Dal.Impl.Files;

/// <summary>
/// Finds pages, form configurations and form answers whose stored text contains a file id, using a
/// plain case-insensitive substring search.
/// </summary>
public sealed class FileReferenceRepository: PagesRepositoryBase, IFileReferenceRepository
{
	public FileReferenceRepository (PagesConnectionFactory connectionFactory): base (connectionFactory)
	{
	}

	/// <summary>
	/// Soft-deleted pages are skipped. The content is cast to text and lower-cased so a reference
	/// anywhere in it, in any letter case, is found. A null cover URL is coalesced to an empty
	/// string so the condition stays false instead of becoming null.
	/// </summary>
	public Task<IReadOnlyList<Guid>> GetReferencingPagesAsync (string fileId, CancellationToken cancellationToken = default)
	{
		const string sql = @"SELECT p.id FROM pages p
				WHERE p.deletedat IS NULL
					AND (strpos(lower(p.content::text), @id) > 0 OR strpos(lower(coalesce(p.coverpictureurl, '')), @id) > 0)";
		return QueryAsync<Guid> (sql, new { id = Normalize (fileId) }, cancellationToken);
	}

	/// <summary>
	/// Each config column may hold either the text itself or a large-object oid; LobRead resolves
	/// oids before the search.
	/// </summary>
	public Task<IReadOnlyList<Guid>> GetReferencingFormConfigsAsync (string fileId, CancellationToken cancellationToken = default)
	{
		var lob = LobRead ("f.ui_config");
		var lobEditor = LobRead ("f.editor_config");
		var sql = $@"SELECT f.id FROM forms f
				WHERE strpos(lower(coalesce({lob}, '')), @id) > 0
					OR strpos(lower(coalesce({lobEditor}, '')), @id) > 0";
		return QueryAsync<Guid> (sql, new { id = Normalize (fileId) }, cancellationToken);
	}

	/// <summary>
	/// DISTINCT gives one pair per form and user even when that user submitted several answers
	/// mentioning the file. UserId is nullable because answers can have no user.
	/// </summary>
	public Task<IReadOnlyList<(Guid FormId, long? UserId)>> GetReferencingFormAnswersAsync (string fileId, CancellationToken cancellationToken = default)
		=> QueryAsync<(Guid FormId, long? UserId)> (
			"SELECT DISTINCT d.form_id, d.user_id FROM form_data d WHERE strpos(lower(d.f_data), @id) > 0",
			new { id = Normalize (fileId) }, cancellationToken);

	/// <summary>
	/// A null id becomes an empty string. An empty needle makes strpos return 1 for every non-null
	/// cell, so every row matches. Trimming and lower-casing lines the needle up with the lower()
	/// applied to the searched text.
	/// </summary>
	private static string Normalize (string fileId) => (fileId ?? string.Empty).Trim ().ToLowerInvariant ();

	/// <summary>
	/// Dereferences a column cell when it holds the oid of an existing large object;
	/// any other cell is returned as it is. Cells that are not plain digits or that
	/// exceed the 32 bit oid range are never cast, so the statement cannot fail on them.
	/// </summary>
	private static string LobRead (string column)
	{
		// The WHEN branches are tried in order, and each cast is reached only after the earlier
		// checks have passed. For example, '4294967296' passes the ten-digit regex but stops at
		// the range check, so it is never cast to oid. Text stored in a large object is decoded as
		// UTF8.
		return $@"(CASE
				WHEN {column} IS NULL OR {column} !~ '^[0-9]{{1,10}}$' THEN {column}
				WHEN {column}::bigint > 4294967295 THEN {column}
				WHEN NOT EXISTS (SELECT 1 FROM pg_largeobject_metadata lom WHERE lom.oid = {column}::bigint::oid) THEN {column}
				ELSE convert_from(lo_get({column}::bigint::oid), 'UTF8')
			END)";
	}
}
