/*
 * Contract over submitted form answers. It lists a form's answers in two orders, fetches one
 * answer by its own id together with its form id, checks for earlier answers by user or by device,
 * and inserts or deletes rows.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using TORTELIO.Pages.Dal.Entities;

namespace TORTELIO.Pages.Dal.Forms
{
    public interface IFormDataRepository
    {
        Task<IReadOnlyList<FormDataEntity>> GetByFormAsync (Guid formId, CancellationToken cancellationToken = default);
        /// <summary>Newest first by submittedAt.</summary>
        Task<IReadOnlyList<FormDataEntity>> GetByFormNewestFirstAsync (Guid formId, CancellationToken cancellationToken = default);
        Task<FormDataEntity?> GetAsync (Guid id, Guid formId, CancellationToken cancellationToken = default);
        Task<bool> ExistsByUserAsync (Guid formId, long userId, CancellationToken cancellationToken = default);
        Task InsertAsync (FormDataEntity data, CancellationToken cancellationToken = default);
        /// <summary>
        /// Delete takes only the answer id, unlike GetAsync, which also needs the form id.
        /// </summary>
        Task DeleteAsync (Guid id, CancellationToken cancellationToken = default);
        Task<bool> ExistsByDeviceAsync (Guid formId, string deviceUid, CancellationToken cancellationToken = default);
    }
}
