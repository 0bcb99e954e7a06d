/*
 * Declares operations on a page's versions: a paged list, reading one version, restoring, copying
 * and deleting. Every call other than the list is addressed by the page id together with a
 * versionId.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TORTELIO.Pages.Service.Pages.Models;

namespace TORTELIO.Pages.Service.Pages
{
    public interface IPageVersionService
    {
        Task<PageVersionListDto> ListAsync(
            Guid pageId,
            int offset,
            int limit,
            long userId,
            CancellationToken cancellationToken = default(CancellationToken));

        Task<PageVersionDto> GetAsync(
            Guid pageId,
            Guid versionId,
            long userId,
            CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Returns a PageVersionRestoreResultDto rather than no value.
        /// </summary>
        Task<PageVersionRestoreResultDto> RestoreAsync(
            Guid pageId,
            Guid versionId,
            long userId,
            CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Returns a Guid, the only member here to do so.
        /// </summary>
        Task<Guid> CopyAsync(
            Guid pageId,
            Guid versionId,
            long userId,
            CancellationToken cancellationToken = default(CancellationToken));

        Task DeleteAsync(
            Guid pageId,
            Guid versionId,
            long userId,
            CancellationToken cancellationToken = default(CancellationToken));
    }
}
