/*
 * Declares one async step that turns an AuthRequest into an AuthResult.
 */
namespace TORTELIO.Pages.Service.Auth;

public interface IRequestAuthenticator
{
    Task<AuthResult> AuthenticateAsync(AuthRequest request, CancellationToken cancellationToken = default);
}
