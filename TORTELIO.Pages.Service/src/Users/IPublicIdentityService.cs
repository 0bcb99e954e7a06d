/*
 * Declares resolving an authToken and a deviceUid to a user id, returned as a nullable long so
 * that the result may be null.
 */
using System.Threading;
using System.Threading.Tasks;

namespace TORTELIO.Pages.Service.Users
{
    public interface IPublicIdentityService
    {
        Task<long?> ResolveUserIdAsync(
            string authToken,
            string deviceUid,
            CancellationToken cancellationToken = default(CancellationToken));
    }
}
