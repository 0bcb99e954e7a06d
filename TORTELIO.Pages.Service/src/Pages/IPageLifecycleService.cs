/*
 * Declares calls that change a page's state or position: trash and restore, archive and unarchive,
 * two permanent deletes, duplication, moving and setting a pin. Each one takes the acting user's
 * id.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TORTELIO.Pages.Service.Pages
{
    public interface IPageLifecycleService
    {
        Task TrashAsync(Guid pageId, long userId, CancellationToken cancellationToken = default(CancellationToken));

        Task DeletePermanentlyAsync(Guid pageId, long userId, CancellationToken cancellationToken = default(CancellationToken));

        Task RestoreAsync(Guid pageId, long userId, CancellationToken cancellationToken = default(CancellationToken));

        Task ArchiveAsync(Guid pageId, long userId, CancellationToken cancellationToken = default(CancellationToken));

        Task UnarchiveAsync(Guid pageId, long userId, CancellationToken cancellationToken = default(CancellationToken));

        Task DeleteArchivedPermanentlyAsync(Guid pageId, long userId, CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Returns a Guid, while every other member here returns no value.
        /// </summary>
        Task<Guid> DuplicateAsync(Guid pageId, long userId, CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// parentId is a string rather than a Guid, and order is a nullable int, so a move can be
        /// requested without a position.
        /// </summary>
        Task MoveAsync(
            Guid pageId,
            string parentId,
            int? order,
            long userId,
            CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// pin is passed as a string together with the page and the user.
        /// </summary>
        Task SetPinAsync(Guid pageId, string pin, long userId, CancellationToken cancellationToken = default(CancellationToken));
    }
}
