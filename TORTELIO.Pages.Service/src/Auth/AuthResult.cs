/*
 * Outcome of an authentication attempt, built through Success or Fail; a success carries a
 * principal, a failure carries an error, and both carry an exit reason.
 */
namespace TORTELIO.Pages.Service.Auth;

public sealed class AuthResult
{
    public UserPrincipal Principal { get; init; }

    public string Error { get; init; }

    public string ExitReason { get; init; }

    /// <summary>
    /// Success depends only on a non-null Principal, so any Fail result reports false.
    /// </summary>
    public bool IsSuccess => Principal is not null;

    public static AuthResult Success(UserPrincipal principal, string exitReason)
        => new AuthResult { Principal = principal, ExitReason = exitReason };

    public static AuthResult Fail(string exitReason, string error)
        => new AuthResult { ExitReason = exitReason, Error = error };
}
