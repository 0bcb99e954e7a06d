using System.Threading;
using System.Threading.Tasks;

namespace TORTELIO.Pages.Dal
{
    /// <summary>
    /// Starts a database transaction without exposing connection or transaction
    /// objects outside TORTELIO.Pages.Dal.
    /// </summary>
    public interface IPagesUnitOfWork
    {
        /// <summary>
        /// Callers must commit and then dispose the returned transaction.
        /// </summary>
        Task<IPagesTransaction> BeginAsync (CancellationToken cancellationToken = default);
    }
}
