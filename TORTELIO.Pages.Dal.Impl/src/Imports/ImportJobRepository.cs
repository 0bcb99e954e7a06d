/*
 * Stores import jobs in import_jobs and moves them through status strings. A job is inserted, then
 * claimed by TryStartAsync, which succeeds only from PENDING. Progress is written with
 * UpdateProgressAsync, and FinishAsync sets the final status. FailRunningAsync and
 * FailPendingCreatedBeforeAsync mark leftover RUNNING or old PENDING jobs FAILED in bulk.
 * ListPendingIdsAsync returns waiting jobs oldest first. Updates stamp updated_at with
 * DateTime.Now, and error texts are cut to 2048 characters before they are written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TORTELIO.Pages.Dal.Entities;
using TORTELIO.Pages.Dal.Impl.Infrastructure;
using TORTELIO.Pages.Dal.Imports;

namespace TORTELIO.Pages.Dal.Impl.Imports
{

[EndPointGen.AsRepository (ContractAssembly = typeof (IImportJobRepository))]
public sealed class ImportJobRepository: PagesRepositoryBase, IImportJobRepository
{
	public ImportJobRepository (PagesConnectionFactory connectionFactory) : base (connectionFactory)
	{
	}

	/// <summary>
	/// Writes every column from the entity's properties by name; status, created_at and updated_at
	/// are whatever the caller set on the entity.
	/// </summary>
	public Task InsertAsync (ImportJobEntity job, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull (job);

		return ExecuteAsync (
			@"INSERT INTO import_jobs (id, status, source, workspace_id, parent_id, title, created_by, total_pages, processed_pages,
					pages_created, assets_stored, root_page_id, parent_job_id, batch_id, error_message, created_at, updated_at,
					zip_file_id, import_type, file_id)
				VALUES (@Id, @Status, @Source, @WorkspaceId, @ParentId, @Title, @CreatedBy, @TotalPages, @ProcessedPages,
					@PagesCreated, @AssetsStored, @RootPageId, @ParentJobId, @BatchId, @ErrorMessage, @CreatedAt, @UpdatedAt,
					@ZipFileId, @ImportType, @FileId)",
			job,
			cancellationToken);
	}

	/// <summary>
	/// Returns the default value when no job has this id; the aliased column list is repeated in
	/// ListByBatchAsync and matches the columns InsertAsync writes.
	/// </summary>
	public Task<ImportJobEntity> GetAsync (Guid id, CancellationToken cancellationToken = default)
		=> QueryFirstOrDefaultAsync<ImportJobEntity> (
			"SELECT " + Cols (@"{0}.id AS ""Id"", {0}.status AS ""Status"", {0}.source AS ""Source"", {0}.workspace_id AS ""WorkspaceId"", {0}.parent_id AS ""ParentId"", {0}.title AS ""Title"", {0}.created_by AS ""CreatedBy"", {0}.total_pages AS ""TotalPages"", {0}.processed_pages AS ""ProcessedPages"", {0}.pages_created AS ""PagesCreated"", {0}.assets_stored AS ""AssetsStored"", {0}.root_page_id AS ""RootPageId"", {0}.parent_job_id AS ""ParentJobId"", {0}.batch_id AS ""BatchId"", {0}.error_message AS ""ErrorMessage"", {0}.created_at AS ""CreatedAt"", {0}.updated_at AS ""UpdatedAt"", {0}.zip_file_id AS ""ZipFileId"", {0}.import_type AS ""ImportType"", {0}.file_id AS ""FileId""", "j") + " FROM import_jobs j WHERE j.id = @id",
			new { id },
			cancellationToken);

	/// <summary>
	/// Both filters apply, so only jobs in the batch that were created by this user come back,
	/// ordered by creation time and then id.
	/// </summary>
	public Task<IReadOnlyList<ImportJobEntity>> ListByBatchAsync (string batchId, long createdBy, CancellationToken cancellationToken = default)
		=> QueryAsync<ImportJobEntity> (
			"SELECT " + Cols (@"{0}.id AS ""Id"", {0}.status AS ""Status"", {0}.source AS ""Source"", {0}.workspace_id AS ""WorkspaceId"", {0}.parent_id AS ""ParentId"", {0}.title AS ""Title"", {0}.created_by AS ""CreatedBy"", {0}.total_pages AS ""TotalPages"", {0}.processed_pages AS ""ProcessedPages"", {0}.pages_created AS ""PagesCreated"", {0}.assets_stored AS ""AssetsStored"", {0}.root_page_id AS ""RootPageId"", {0}.parent_job_id AS ""ParentJobId"", {0}.batch_id AS ""BatchId"", {0}.error_message AS ""ErrorMessage"", {0}.created_at AS ""CreatedAt"", {0}.updated_at AS ""UpdatedAt"", {0}.zip_file_id AS ""ZipFileId"", {0}.import_type AS ""ImportType"", {0}.file_id AS ""FileId""", "j") + " FROM import_jobs j WHERE j.batch_id = @batchId AND j.created_by = @createdBy ORDER BY j.created_at, j.id",
			new { batchId, createdBy },
			cancellationToken);

	/// <summary>Переводит задачу из PENDING в RUNNING; false — ее уже взяли другим потоком.</summary>
	public async Task<bool> TryStartAsync (Guid id, CancellationToken cancellationToken = default)
	{
		// The status check in WHERE makes this a compare-and-set: if two callers race for the same
		// PENDING job, the first update changes it to RUNNING and the second finds no PENDING row.
		var touched = await ExecuteAsync (
			@"UPDATE import_jobs SET status = @running, updated_at = @now WHERE id = @id AND status = @pending",
			new { id, running = "RUNNING", pending = "PENDING", now = DateTime.Now },
			cancellationToken).ConfigureAwait (false);

		// The count is 0 when no row with this id is PENDING, and that includes an unknown id or a
		// job that already started or finished.
		return touched == 1;
	}

	public Task UpdateProgressAsync (ImportJobEntity job, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull (job);

		// Only the source, title, counter and root-page columns plus updated_at are written;
		// status and error_message stay unchanged. An anonymous object is passed instead of the
		// job so @now can be added, and its property names match the placeholders.
		return ExecuteAsync (
			@"UPDATE import_jobs SET source = @Source, title = @Title, total_pages = @TotalPages, processed_pages = @ProcessedPages,
					pages_created = @PagesCreated, assets_stored = @AssetsStored, root_page_id = @RootPageId, updated_at = @now
				WHERE id = @Id",
			new {
				job.Id,
				job.Source,
				job.Title,
				job.TotalPages,
				job.ProcessedPages,
				job.PagesCreated,
				job.AssetsStored,
				job.RootPageId,
				now = DateTime.Now
			},
			cancellationToken);
	}

	/// <summary>
	/// The status string is written as given, with no check; a null errorMessage clears
	/// error_message, and a longer one is cut to 2048 characters.
	/// </summary>
	public Task FinishAsync (Guid id, string status, string? errorMessage, CancellationToken cancellationToken = default)
		=> ExecuteAsync (
			"UPDATE import_jobs SET status = @status, error_message = @errorMessage, updated_at = @now WHERE id = @id",
			new { id, status, errorMessage = Truncate (errorMessage, 2048), now = DateTime.Now },
			cancellationToken);

	/// <summary>Помечает зависшие после рестарта задачи, оставшиеся в RUNNING.</summary>
	public Task<int> FailRunningAsync (string errorMessage, CancellationToken cancellationToken = default)
		=> ExecuteAsync (
			"UPDATE import_jobs SET status = @failed, error_message = @errorMessage, updated_at = @now WHERE status = @running",
			new { failed = "FAILED", running = "RUNNING", errorMessage = Truncate (errorMessage, 2048), now = DateTime.Now },
			cancellationToken);

	/// <summary>
	/// Помечает зависшие PENDING-задачи, созданные раньше отсечки.
	/// </summary>
	public Task<int> FailPendingCreatedBeforeAsync (DateTime createdBefore, string errorMessage, CancellationToken cancellationToken = default)
		=> ExecuteAsync (
			"UPDATE import_jobs SET status = @failed, error_message = @errorMessage, updated_at = @now WHERE status = @pending AND created_at < @createdBefore",
			new { failed = "FAILED", pending = "PENDING", errorMessage = Truncate (errorMessage, 2048), createdBefore, now = DateTime.Now },
			cancellationToken);

	/// <summary>Идентификаторы задач, ожидающих обработки.</summary>
	public async Task<IReadOnlyList<Guid>> ListPendingIdsAsync (CancellationToken cancellationToken = default)
	{
		// Oldest pending jobs come first, and id orders jobs created at the same instant.
		var ids = await QueryAsync<Guid> (
			"SELECT id FROM import_jobs WHERE status = @pending ORDER BY created_at, id",
			new { pending = "PENDING" },
			cancellationToken).ConfigureAwait (false);

		// Copies the ids into a new List; the list is empty when no job is PENDING.
		return ids.ToList ();
	}

	/// <summary>
	/// Null and short strings come back unchanged; for example, a 3000-character message becomes
	/// its first 2048 characters, and one of exactly 2048 is kept whole.
	/// </summary>
	static string? Truncate (string? value, int length)
		=> value != null && value.Length > length ? value.Substring (0, length) : value;
}
}
