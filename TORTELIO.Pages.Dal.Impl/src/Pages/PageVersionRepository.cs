/*
 * Stores and reads the version history of pages in page_versions. A version is not removed but
 * flagged is_deleted, and every read except the max-number query skips flagged rows.
 * GetMaxVersionNoAsync counts flagged rows too, so its result stays at or above every number
 * already used for the page. Full rows come through the shared SelectVersion prefix, while the
 * paged list uses its own narrower SELECT with the author's name and maps PageVersionListRow back
 * onto entities.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using TORTELIO.Pages.Dal.Entities;
using TORTELIO.Pages.Dal.Impl.Infrastructure;
using TORTELIO.Pages.Dal.Pages;

namespace TORTELIO.Pages.Dal.Impl.Pages
{
	public sealed class PageVersionRepository : PagesRepositoryBase, IPageVersionRepository
	{
		public PageVersionRepository (PagesConnectionFactory connectionFactory)
			: base (connectionFactory)
		{
		}

		/// <summary>
		/// Takes the highest version_no among non-deleted versions. With versions 1, 2 and 3 where
		/// 3 is deleted, this returns version 2, and nothing when all are deleted or none exist.
		/// </summary>
		public Task<PageVersionEntity> GetLatestActiveAsync (Guid pageId, CancellationToken cancellationToken = default)
			=> QueryFirstOrDefaultAsync<PageVersionEntity> (
				SelectVersion + " WHERE v.page_id = @pageId AND v.is_deleted = false ORDER BY v.version_no DESC LIMIT 1",
				new { pageId }, cancellationToken);

		/// <summary>
		/// This read has no is_deleted filter. With versions 1, 2 and 3 where 3 is deleted it still
		/// returns 3, and COALESCE turns a page with no versions into 0.
		/// </summary>
		public Task<int> GetMaxVersionNoAsync (Guid pageId, CancellationToken cancellationToken = default)
			=> ExecuteScalarAsync<int> ("SELECT COALESCE(MAX(version_no), 0) FROM page_versions WHERE page_id = @pageId", new { pageId }, cancellationToken);

		public async Task<Guid> InsertAsync (PageVersionEntity version, CancellationToken cancellationToken = default)
		{
			if (version == null)
				throw new ArgumentNullException (nameof (version));
			// A missing id is generated here and written back onto the caller's entity, which is
			// how the returned id matches the stored row.
			if (version.Id == Guid.Empty)
				version.Id = Guid.NewGuid ();

			// Dapper builds one parameter per public property of the entity. The two timestamps
			// are added under separate names so the INSERT binds the values converted by
			// AsTimestampTz rather than the raw CreatedAt and DeletedAt.
			var parameters = new DynamicParameters (version);
			parameters.Add ("CreatedAtUtc", AsTimestampTz (version.CreatedAt));
			parameters.Add ("DeletedAtUtc", AsTimestampTz (version.DeletedAt));

			await ExecuteAsync (
				@"INSERT INTO page_versions (id, page_id, version_no, action_type, source_version_id, created_at, created_by,
					comment, label, title, icon, cover_picture_url, vertical_position, content, content_bytes, snapshot_bytes,
					checksum, path, font, small_text, full_width, lock, is_public, has_children, is_crypted, is_deleted,
					deleted_at, deleted_by)
				VALUES (@Id, @PageId, @VersionNo, @ActionType, @SourceVersionId, @CreatedAtUtc, @CreatedBy,
					@Comment, @Label, @Title, @Icon, @CoverPictureUrl, @VerticalPosition, @Content, @ContentBytes, @SnapshotBytes,
					@Checksum, @Path, @Font, @SmallText, @FullWidth, @Lock, @IsPublic, @HasChildren, @IsCrypted, @IsDeleted,
					@DeletedAtUtc, @DeletedBy)",
				parameters, cancellationToken).ConfigureAwait (false);

			return version.Id;
		}

		// JOIN users so each version comes back with its author's name in one round trip.
		public async Task<(IReadOnlyList<(PageVersionEntity Version, string AuthorName)> Versions, long Total)> ListActiveAsync (Guid pageId, int offset, int limit, CancellationToken cancellationToken = default)
		{
			// The LEFT JOIN keeps versions whose author has no users row, and AuthorName is then
			// null. Only list-sized columns are selected, so content and snapshot data stay out.
			var rows = await QueryAsync<PageVersionListRow> (@"SELECT v.id AS ""Id"", v.version_no AS ""VersionNo"", v.action_type AS ""ActionType"",
					v.source_version_id AS ""SourceVersionId"", v.created_at AS ""CreatedAt"", v.created_by AS ""CreatedBy"",
					v.comment AS ""Comment"", v.label AS ""Label"", v.title AS ""Title"", v.icon AS ""Icon"",
					v.content_bytes AS ""ContentBytes"", v.snapshot_bytes AS ""SnapshotBytes"", u.name AS ""AuthorName""
				FROM page_versions v LEFT JOIN users u ON u.id = v.created_by
				WHERE v.page_id = @pageId AND v.is_deleted = false
				ORDER BY v.version_no DESC
				OFFSET @offset LIMIT @limit",
				new { pageId, offset = (long) offset, limit = (long) limit }, cancellationToken).ConfigureAwait (false);

			// Counts all non-deleted versions of the page, regardless of offset and limit, as a
			// second query run after the page of rows.
			var total = await ExecuteScalarAsync<long> (
				"SELECT count(*) FROM page_versions WHERE page_id = @pageId AND is_deleted = false",
				new { pageId }, cancellationToken).ConfigureAwait (false);

			// Each row becomes an entity with only the listed columns filled. PageId comes from
			// the argument, and unselected fields such as Content or Checksum keep their defaults.
			var versions = rows.Select (r => (new PageVersionEntity {
				Id = r.Id,
				PageId = pageId,
				VersionNo = r.VersionNo,
				ActionType = r.ActionType,
				SourceVersionId = r.SourceVersionId,
				CreatedAt = r.CreatedAt,
				CreatedBy = r.CreatedBy,
				Comment = r.Comment,
				Label = r.Label,
				Title = r.Title,
				Icon = r.Icon,
				ContentBytes = r.ContentBytes,
				SnapshotBytes = r.SnapshotBytes
			}, r.AuthorName)).ToList ();

			return (versions, total);
		}

		/// <summary>
		/// The version must belong to the given page as well as be non-deleted, so an id from
		/// another page yields nothing.
		/// </summary>
		public Task<PageVersionEntity> GetActiveAsync (Guid pageId, Guid versionId, CancellationToken cancellationToken = default)
			=> QueryFirstOrDefaultAsync<PageVersionEntity> (
				SelectVersion + " WHERE v.id = @versionId AND v.page_id = @pageId AND v.is_deleted = false",
				new { pageId, versionId }, cancellationToken);

		/// <summary>
		/// The is_deleted = false condition makes a repeat call change nothing, so the first
		/// deletion's deleted_at and deleted_by are kept. deleted_at comes from the database clock
		/// via now().
		/// </summary>
		public Task MarkDeletedAsync (Guid versionId, long deletedBy, CancellationToken cancellationToken = default)
			=> ExecuteAsync (
				"UPDATE page_versions SET is_deleted = true, deleted_at = now(), deleted_by = @deletedBy "
				+ "WHERE id = @versionId AND is_deleted = false",
				new { versionId, deletedBy }, cancellationToken);

		/// <summary>
		/// Every column of page_versions under the alias v, with quoted aliases matching the
		/// entity's property names.
		/// </summary>
		static readonly string SelectVersion = "SELECT " + Cols (
				"{0}.id AS \"Id\", {0}.page_id AS \"PageId\", {0}.version_no AS \"VersionNo\", {0}.action_type AS \"ActionType\", "
				+ "{0}.source_version_id AS \"SourceVersionId\", {0}.created_at AS \"CreatedAt\", {0}.created_by AS \"CreatedBy\", "
				+ "{0}.comment AS \"Comment\", {0}.label AS \"Label\", {0}.title AS \"Title\", {0}.icon AS \"Icon\", "
				+ "{0}.cover_picture_url AS \"CoverPictureUrl\", {0}.vertical_position AS \"VerticalPosition\", "
				+ "{0}.content AS \"Content\", {0}.content_bytes AS \"ContentBytes\", {0}.snapshot_bytes AS \"SnapshotBytes\", "
				+ "{0}.checksum AS \"Checksum\", {0}.path AS \"Path\", {0}.font AS \"Font\", {0}.small_text AS \"SmallText\", "
				+ "{0}.full_width AS \"FullWidth\", {0}.lock AS \"Lock\", {0}.is_public AS \"IsPublic\", {0}.has_children AS \"HasChildren\", "
				+ "{0}.is_crypted AS \"IsCrypted\", {0}.is_deleted AS \"IsDeleted\", {0}.deleted_at AS \"DeletedAt\", {0}.deleted_by AS \"DeletedBy\"", "v")
			+ " FROM page_versions v";
	}

	/// <summary>
	/// Target for the list query's rows. Its property names match that query's quoted aliases, and
	/// AuthorName carries the joined users.name.
	/// </summary>
	internal sealed class PageVersionListRow
	{
		public Guid Id { get; set; }

		public int VersionNo { get; set; }

		public string ActionType { get; set; }

		public Guid? SourceVersionId { get; set; }

		public DateTime CreatedAt { get; set; }

		public long? CreatedBy { get; set; }

		public string Comment { get; set; }

		public string Label { get; set; }

		public string Title { get; set; }

		public string Icon { get; set; }

		public int ContentBytes { get; set; }

		public int SnapshotBytes { get; set; }

		public string AuthorName { get; set; }
	}
}
