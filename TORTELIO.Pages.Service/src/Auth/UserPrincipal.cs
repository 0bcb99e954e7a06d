/*
 * Immutable authenticated user with its role names and two role checks that compare exact,
 * case-sensitive strings.
 */
namespace TORTELIO.Pages.Service.Auth;

public sealed class UserPrincipal
{
    public UserPrincipal(long id, string name, string username, string email, IEnumerable<string> roles)
    {
        Id = id;
        Name = name;
        Username = username;
        Email = email;
        // A null roles argument becomes an empty list, so Roles is never null and both role checks
        // then return false.
        Roles = (roles ?? Enumerable.Empty<string>()).ToList();
    }

    public long Id { get; }

    public string Name { get; }

    public string Username { get; }

    public string Email { get; }

    public IReadOnlyList<string> Roles { get; }

    /// <summary>
    /// Ordinal comparison, so "role_admin" in lower case matches neither name.
    /// </summary>
    public bool IsAdmin => Roles.Any(r => string.Equals(r, "ROLE_ADMIN", StringComparison.Ordinal)
                                          || string.Equals(r, "ROLE_SUPERADMIN", StringComparison.Ordinal));

    /// <summary>
    /// Unlike IsAdmin, this check does not list ROLE_SUPERADMIN, so a principal whose only role is
    /// ROLE_SUPERADMIN gets false here.
    /// </summary>
    public bool IsUserOrAdmin => Roles.Any(r => string.Equals(r, "ROLE_USER", StringComparison.Ordinal)
                                                || string.Equals(r, "ROLE_ADMIN", StringComparison.Ordinal));
}
