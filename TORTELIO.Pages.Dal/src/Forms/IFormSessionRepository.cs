/*
 * Contract for form sessions. It checks whether a session exists by user or by device, fetches one
 * session by its id together with its form id and device string, inserts sessions, and records a
 * completion time that the caller supplies.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using TORTELIO.Pages.Dal.Entities;

namespace TORTELIO.Pages.Dal.Forms
{
    public interface IFormSessionRepository
    {
        Task<bool> ExistsByUserAsync (Guid formId, long userId, CancellationToken cancellationToken = default);
        Task<FormSessionEntity?> GetAsync (Guid id, Guid formId, string deviceUid, CancellationToken cancellationToken = default);
        Task InsertAsync (FormSessionEntity session, CancellationToken cancellationToken = default);
        Task MarkCompletedAsync (Guid id, DateTime completedAt, CancellationToken cancellationToken = default);
        Task<bool> ExistsByDeviceAsync (Guid formId, string deviceUid, CancellationToken cancellationToken = default);
    }
}
