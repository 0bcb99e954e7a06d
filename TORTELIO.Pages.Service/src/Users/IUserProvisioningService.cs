/*
 * Declares one call that takes a Ks24UserProfile and returns a UserEntity, with an optional
 * cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;
using TORTELIO.Pages.Dal.Entities;
using TORTELIO.Pages.Service.Auth;

namespace TORTELIO.Pages.Service.Users
{
    public interface IUserProvisioningService
    {
        Task<UserEntity> EnsureUserAsync(
            Ks24UserProfile profile,
            CancellationToken cancellationToken = default(CancellationToken));
    }
}
