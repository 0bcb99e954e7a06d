/*
 * Builds a profile-users response from a request and the current user.
 */
namespace TORTELIO.Storage.Server.Services.Impl.Profiles
{
    using TORTELIO.Storage.Server.Contracts.Models;

    public interface IProfileService
    {
        ProfileUsersResponse GetProfileUsersResponse(GetProfileUsersRequest request, User currentUser);
    }
}
