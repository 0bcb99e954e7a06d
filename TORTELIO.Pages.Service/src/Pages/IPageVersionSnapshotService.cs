/*
 * Declares building a PageVersionEntity from a PageSnapshotRequest, either directly or after a
 * caller-supplied change has been applied to the PageEntity.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TORTELIO.Pages.Dal.Entities;

namespace TORTELIO.Pages.Service.Pages
{
    public interface IPageVersionSnapshotService
    {
        Task<PageVersionEntity> SnapshotAsync(PageSnapshotRequest request, CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// mutator is an Action&lt;PageEntity&gt;, so the change acts on the entity it is given and
        /// returns nothing.
        /// </summary>
        Task<PageVersionEntity> MutateAndSnapshotAsync(
            PageSnapshotRequest request,
            Action<PageEntity> mutator,
            CancellationToken cancellationToken = default(CancellationToken));
    }
}
