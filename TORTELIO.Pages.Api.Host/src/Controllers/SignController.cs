/*
 * Exposes two plain endpoints: logout, which has AuthCookies clear the legacy token cookies on the
 * response and then returns an empty 200, and a fixed plain-text reply.
 */
using Microsoft.AspNetCore.Mvc;
using TORTELIO.Pages.Api.Host.Infrastructure;

namespace TORTELIO.Pages.Api.Host.Controllers;

public sealed class SignController : PagesControllerBase
{
    private readonly AuthCookies _cookies;

    public SignController (AuthCookies cookies)
    {
        _cookies = cookies;
    }

    [HttpGet ("v1/logout")]
    public IActionResult Logout ()
    {
        _cookies.ClearLegacyTokens (Response);
        return Ok ();
    }

    [HttpGet ("v1/registers")]
    public IActionResult Ping ()
    {
        return Content ("All is fine MZ", "text/plain; charset=UTF-8");
    }
}
