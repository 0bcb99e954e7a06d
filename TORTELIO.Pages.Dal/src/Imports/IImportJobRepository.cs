using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TORTELIO.Pages.Dal.Entities;

namespace TORTELIO.Pages.Dal.Imports;

/// <summary>
/// Batched import bookkeeping (<c>tb_import_jobs</c>). A migration is split into paged
/// rows so no web request or background step works on a big blob. Jobs of one run share a
/// <c>batch_id</c>.
/// </summary>
public interface IImportJobRepository
{
    /// <summary>
    /// Jobs of one run must carry the same batch_id so that ListByBatchAsync can gather them.
    /// </summary>
    Task InsertAsync (ImportJobEntity job, CancellationToken cancellationToken = default);
    Task<ImportJobEntity> GetAsync (Guid id, CancellationToken cancellationToken = default);
    /// <summary>
    /// Filters by creator as well as batch, so one user never lists another user's jobs under a
    /// shared batch id.
    /// </summary>
    Task<IReadOnlyList<ImportJobEntity>> ListByBatchAsync (string batchId, long createdBy, CancellationToken cancellationToken = default);

    /// <summary>
    /// Atomically claims a pending batch for this process. Returns <c>false</c> when another
    /// worker — or the user's own second click — already claimed it.
    /// </summary>
    Task<bool> TryStartAsync (Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Writes counters from the passed entity; call only after TryStartAsync returned true for this
    /// job.
    /// </summary>
    Task UpdateProgressAsync (ImportJobEntity job, CancellationToken cancellationToken = default);
    /// <summary>
    /// errorMessage is null on success; status carries the final outcome.
    /// </summary>
    Task FinishAsync (Guid id, string status, string? errorMessage, CancellationToken cancellationToken = default);

    /// <summary>Fails every <c>running</c> batch — a restart killed them (one app per database).</summary>
    Task<int> FailRunningAsync (string errorMessage, CancellationToken cancellationToken = default);
    /// <summary>
    /// Fails jobs still pending from before the cutoff, so stale clicks never start long after they
    /// were made.
    /// </summary>
    Task<int> FailPendingCreatedBeforeAsync (DateTime createdBefore, string errorMessage, CancellationToken cancellationToken = default);
    /// <summary>
    /// Pending ids to hand to TryStartAsync; the claim there, not this list, decides which worker
    /// runs a job.
    /// </summary>
    Task<IReadOnlyList<Guid>> ListPendingIdsAsync (CancellationToken cancellationToken = default);
}
