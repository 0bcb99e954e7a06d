/*
 * Declares user lookups that take Ks24Credentials rather than a DialogsUser. They fetch users by
 * an id list, by a text query, or as one profile, and the profile result may be null.
 */
using TORTELIO.Dialogs.Service.Models;

namespace TORTELIO.Dialogs.Service.Services;

public interface IUserDirectory
{
    Task<IReadOnlyList<UserDto>> GetUsersAsync (Ks24Credentials credentials, IReadOnlyCollection<long> ids, CancellationToken cancellationToken);

    Task<IReadOnlyList<UserDto>> SearchAsync (Ks24Credentials credentials, string query, CancellationToken cancellationToken);

    Task<UserProfileDto?> GetProfileAsync (Ks24Credentials credentials, long userId, CancellationToken cancellationToken);
}
