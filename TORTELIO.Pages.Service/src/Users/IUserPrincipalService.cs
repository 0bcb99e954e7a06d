/*
 * Declares building a UserPrincipal from a UserEntity, asynchronously and with an optional
 * cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;
using TORTELIO.Pages.Dal.Entities;
using TORTELIO.Pages.Service.Auth;

namespace TORTELIO.Pages.Service.Users
{
    public interface IUserPrincipalService
    {
        Task<UserPrincipal> CreateAsync(UserEntity user, CancellationToken cancellationToken = default(CancellationToken));
    }
}
