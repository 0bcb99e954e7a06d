/*
 * Contract for file metadata rows looked up by string id. It offers batch and single lookups, an
 * insert, an update that changes a file's stored name and relative path together, and a call that
 * sets IsPublic for many ids and returns an int.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using TORTELIO.Pages.Dal.Entities;

namespace TORTELIO.Pages.Dal.Files
{
    public interface IFileMetadataRepository
    {
        Task<IReadOnlyList<FileMetadataEntity>> GetByIdsAsync (IReadOnlyCollection<string> ids, CancellationToken cancellationToken = default);
        /// <summary>
        /// The result is nullable, so a missing id can come back as null.
        /// </summary>
        Task<FileMetadataEntity?> GetByIdAsync (string id, CancellationToken cancellationToken = default);
        Task InsertAsync (FileMetadataEntity file, CancellationToken cancellationToken = default);
        Task UpdateLocationAsync (string id, string storedFileName, string relativePath, CancellationToken cancellationToken = default);
        Task<int> SetPublicAsync (IReadOnlyCollection<string> ids, bool isPublic, CancellationToken cancellationToken = default);
    }
}
