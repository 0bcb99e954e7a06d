/*
 * Declares the import contract for a user in a workspace: single-file, zip and batch imports are
 * started, and jobs and batches are read back by id. ProcessAsync and RecoverAsync take no userId,
 * unlike every other member.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TORTELIO.Pages.Service.Imports
{
    public interface IPageImportService
    {
        /// <summary>
        /// Returns a Guid, the same type GetJobAsync takes as jobId.
        /// </summary>
        Task<Guid> StartFileImportAsync(
            ImportUpload upload,
            Guid workspaceId,
            long userId,
            CancellationToken cancellationToken = default(CancellationToken));

        Task<Guid> StartZipImportAsync(
            ImportUpload upload,
            Guid workspaceId,
            long userId,
            CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Takes a list of uploads and returns a string, the type GetBatchAsync takes as batchId,
        /// not a Guid like the single-upload starts.
        /// </summary>
        Task<string> StartBatchImportAsync(
            IReadOnlyList<ImportUpload> uploads,
            Guid workspaceId,
            long userId,
            CancellationToken cancellationToken = default(CancellationToken));

        Task<ImportJobDto> GetJobAsync(Guid jobId, long userId, CancellationToken cancellationToken = default(CancellationToken));

        Task<ImportBatchDto> GetBatchAsync(string batchId, long userId, CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Takes only a job id and the token, with no userId, unlike GetJobAsync.
        /// </summary>
        Task ProcessAsync(Guid jobId, CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Takes no id of any kind, only the token.
        /// </summary>
        Task RecoverAsync(CancellationToken cancellationToken = default(CancellationToken));
    }
}
