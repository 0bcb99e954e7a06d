using System;
using System.Threading;
using System.Threading.Tasks;

namespace TORTELIO.Pages.Dal
{
    /// <summary>
    /// One explicit database transaction for a use case.
    /// </summary>
    public interface IPagesTransaction: IAsyncDisposable
    {
        /// <summary>
        /// Disposing without a commit leaves the work uncommitted.
        /// </summary>
        Task CommitAsync (CancellationToken cancellationToken = default);
    }
}
