using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TORTELIO.Pages.Dal.Files
{
    /// <summary>
    /// Finds pages, form configurations and form answers that reference a file.
    /// </summary>
    public interface IFileReferenceRepository
    {
        /// <summary>
        /// Each lookup scans one kind of owner; an empty list means no reference of that kind.
        /// </summary>
        Task<IReadOnlyList<Guid>> GetReferencingPagesAsync (string fileId, CancellationToken cancellationToken = default);
        Task<IReadOnlyList<Guid>> GetReferencingFormConfigsAsync (string fileId, CancellationToken cancellationToken = default);
        /// <summary>
        /// UserId is null for anonymous answers.
        /// </summary>
        Task<IReadOnlyList<(Guid FormId, long? UserId)>> GetReferencingFormAnswersAsync (string fileId, CancellationToken cancellationToken = default);
    }
}
