/*
 * Handles the OAuth2 entry and callback routes by checking the request's AuthToken cookie and
 * device uid with IRequestAuthenticator. On success it redirects to the site root. Otherwise it
 * redirects to the configured login page, adding a return address when a parameter name is set, or
 * to /error when no login page is configured.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using TORTELIO.Pages.Api.Host.Infrastructure;
using TORTELIO.Pages.Service.Auth;
using TORTELIO.Pages.Service.Options;
using static System.ArgumentNullException;

namespace TORTELIO.Pages.Api.Host.Controllers;

[ApiController]
public sealed class LoginController : ControllerBase
{
    private readonly IRequestAuthenticator _authenticator;
    private readonly AuthOptions _options;

    public LoginController(IRequestAuthenticator authenticator, IOptions<PagesAppOptions> options)
    {
        ThrowIfNull(options);
        _authenticator = authenticator;
        // A missing Auth section falls back to a default AuthOptions, so later reads of _options
        // never see null.
        _options = options.Value.Auth ?? new AuthOptions();
    }

    /// <summary>
    /// All four routes run the same action, and the registrationId segment is matched but never
    /// read.
    /// </summary>
    [HttpGet("oauth2")]
    [HttpGet("oauth2/authorize")]
    [HttpGet("oauth2/callback")]
    [HttpGet("oauth2/authorization/{registrationId}")]
    public async Task<IActionResult> Login(CancellationToken cancellationToken)
    {
        var result = await _authenticator.AuthenticateAsync(new AuthRequest
        {
            AuthToken = Request.Cookie("AuthToken"),
            DeviceUid = PagesAuthenticationMiddleware.ReadDeviceUid(Request)
        }, cancellationToken).ConfigureAwait(false);

        if (result.IsSuccess) {
            return Redirect("/");
        }

        if (string.IsNullOrWhiteSpace(_options.LoginUrl)) {
            return Redirect("/error");
        }

        // Without a return parameter name, the login URL is used as is. Otherwise the root of this
        // site is added as a query value. For example, LoginUrl "/signin" with LoginReturnParam
        // "next" gives "/signin?next=" followed by the URL-encoded scheme, host and trailing "/".
        var redirectUrl = string.IsNullOrWhiteSpace(_options.LoginReturnParam) ? _options.LoginUrl
            : Microsoft.AspNetCore.WebUtilities.QueryHelpers.AddQueryString(_options.LoginUrl,
                new System.Collections.Generic.Dictionary<string, string>
                {
                    [_options.LoginReturnParam] = $"{Request.Scheme}://{Request.Host}/"
                });

        return Redirect(redirectUrl);
    }
}
