/*
 * Builds a UserPrincipal from a local user by loading its role names from the repository and
 * copying its id, name, username and email alongside them.
 */
using TORTELIO.Pages.Dal.Entities;
using TORTELIO.Pages.Dal.Users;
using TORTELIO.Pages.Service.Auth;
using TORTELIO.Pages.Service.Users;

namespace TORTELIO.Pages.Service.Impl.Users;

/// <summary>
/// Собирает <see cref="UserPrincipal"/> из локального пользователя и его ролей.
/// </summary>
public sealed class UserPrincipalService(IUserRepository userRepository) : IUserPrincipalService
{
    /// <inheritdoc />
    public async Task<UserPrincipal> CreateAsync(UserEntity user, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(user);

        // Roles are read by user.Id on each call, so the principal reflects the repository at the
        // moment it is created.
        var roles = await userRepository.GetRoleNamesAsync(user.Id, cancellationToken).ConfigureAwait(false);
        return new UserPrincipal(user.Id, user.Name, user.Username, user.Email, roles);
    }
}
