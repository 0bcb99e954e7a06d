/*
 * Reads and writes rows of the file_metadata table through the query and execute helpers inherited
 * from PagesRepositoryBase, which receives the connection factory from the constructor. Lookups
 * select the eight columns aliased to entity property names. Inserts bind those same properties by
 * name. The two updates change only the location columns or only the public flag.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TORTELIO.Pages.Dal.Entities;
using TORTELIO.Pages.Dal.Files;
using TORTELIO.Pages.Dal.Impl.Infrastructure;

namespace TORTELIO.Pages.Dal.Impl.Files;

public sealed class FileMetadataRepository: PagesRepositoryBase, IFileMetadataRepository
{
	public FileMetadataRepository (PagesConnectionFactory connectionFactory): base (connectionFactory)
	{
	}

	/// <summary>
	/// Ids are matched exactly and case-sensitively. An empty collection yields no rows, and a
	/// repeated id adds no extra row. Results come in no particular order because there is no ORDER
	/// BY.
	/// </summary>
	public Task<IReadOnlyList<FileMetadataEntity>> GetByIdsAsync (IReadOnlyCollection<string> ids, CancellationToken cancellationToken = default) {
		return QueryAsync<FileMetadataEntity> (
			"SELECT " + Cols ("{0}.id AS \"Id\", {0}.filename AS \"FileName\", {0}.contenttype AS \"ContentType\", {0}.ispublic AS \"IsPublic\", {0}.stored_file_name AS \"StoredFileName\", {0}.namespace AS \"Namespace\", {0}.relative_path AS \"RelativePath\", {0}.size_bytes AS \"SizeBytes\"", "m") +
			" FROM file_metadata m WHERE m.id = ANY(@ids)", new { ids = ToArray (ids) }, cancellationToken);
	}

	/// <summary>
	/// The nullable return type means a missing id gives null rather than an exception.
	/// </summary>
	public Task<FileMetadataEntity?> GetByIdAsync (string id, CancellationToken cancellationToken = default) {
		var sql = "SELECT " + Cols ("{0}.id AS \"Id\", {0}.filename AS \"FileName\", {0}.contenttype AS \"ContentType\", {0}.ispublic AS \"IsPublic\", {0}.stored_file_name AS \"StoredFileName\", {0}.namespace AS \"Namespace\", {0}.relative_path AS \"RelativePath\", {0}.size_bytes AS \"SizeBytes\"", "m") + " FROM file_metadata m WHERE m.id = @id";
		return QueryFirstOrDefaultAsync<FileMetadataEntity> (sql, new { id }, cancellationToken);
	}

	public Task InsertAsync (FileMetadataEntity file, CancellationToken cancellationToken = default) {
		// Each @ name binds to the FileMetadataEntity property of that name, so every listed
		// property must exist on the entity.
		const string sql = @"INSERT INTO file_metadata (id, filename, contenttype, ispublic, stored_file_name, namespace, relative_path, size_bytes)
				VALUES (@Id, @FileName, @ContentType, @IsPublic, @StoredFileName, @Namespace, @RelativePath, @SizeBytes)";
		return ExecuteAsync (sql, file, cancellationToken);
	}

	/// <summary>
	/// Updates the on-disk location of a file.
	/// The MIME type, public flag, original name and id are intentionally untouched.
	/// </summary>
	public Task UpdateLocationAsync (string id, string storedFileName, string relativePath, CancellationToken cancellationToken = default)
		=> ExecuteAsync ("UPDATE file_metadata SET stored_file_name = @storedFileName, relative_path = @relativePath WHERE id = @id", new { id, storedFileName, relativePath }, cancellationToken);

	/// <summary>
	/// Only lower(id) is lowercased, not the parameters, so ids must arrive lowercase to match. The
	/// IS DISTINCT FROM guard skips rows that already hold the requested flag, and it treats a NULL
	/// flag as different, so rows already at the target value are not rewritten.
	/// </summary>
	public Task<int> SetPublicAsync (IReadOnlyCollection<string> ids, bool isPublic, CancellationToken cancellationToken = default)
		=> ExecuteAsync (
			"UPDATE file_metadata SET ispublic = @isPublic WHERE lower(id) = ANY(@ids) AND ispublic IS DISTINCT FROM @isPublic",
			new { ids = ToArray (ids), isPublic }, cancellationToken);
}
