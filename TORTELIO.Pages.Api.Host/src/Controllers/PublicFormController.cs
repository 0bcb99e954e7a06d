/*
 * Serves a public form, addressed by its token, to visitors who may be anonymous: GET returns the
 * form, POST start opens a fill-in session and POST submit stores an answer. Every action first
 * resolves an optional user id from the auth token and the device cookie. Start and submit also
 * make sure the device cookie exists, so a first-time visitor receives one on that same response.
 * Those two actions check the per-IP rate limiter before doing anything else. Each action maps
 * PagesApiException to that exception's own status and code, logs any other non-cancellation error
 * and answers 500.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TORTELIO.Pages.Api.Host.Infrastructure;
using TORTELIO.Pages.Service.Common;
using TORTELIO.Pages.Service.Exceptions;
using TORTELIO.Pages.Service.Forms;
using TORTELIO.Pages.Service.Forms.Models;
using TORTELIO.Pages.Service.Users;

namespace TORTELIO.Pages.Api.Host.Controllers;

// The public form is reached by an anonymous (possibly cookie-identified) visitor;
// its start and submit paths are rate-limited per client IP.
[Route("v1/public/form/{publicToken}")]
public sealed class PublicFormController : PagesControllerBase
{
    /// <summary>
    /// Loads forms, starts sessions and stores submissions; every action hands it the route token
    /// unchanged.
    /// </summary>
    private readonly IPublicFormService _forms;
    /// <summary>
    /// Turns the auth token plus the device cookie into an optional user id.
    /// </summary>
    private readonly IPublicIdentityService _identity;
    private readonly IRateLimiter _rateLimiter;
    private readonly ILogger<PublicFormController> _logger;

    /// <summary>
    /// Cookie name shared by ResolveUserIdAsync, which only reads it, and EnsureDeviceUid, which
    /// reads or creates it.
    /// </summary>
    private const string DeviceUidCookie = "_DeviceUid";

    public PublicFormController (
        IPublicFormService forms,
        IPublicIdentityService identity,
        IRateLimiter rateLimiter,
        ILogger<PublicFormController> logger)
    {
        _forms = forms;
        _identity = identity;
        _rateLimiter = rateLimiter;
        _logger = logger;
    }

    [HttpGet]
    public async Task<IActionResult> Get (string publicToken, CancellationToken cancellationToken)
    {
        try {
            var userId = await ResolveUserIdAsync (cancellationToken).ConfigureAwait (false);
            var form = await _forms.GetAsync (publicToken, userId, cancellationToken).ConfigureAwait (false);
            return Ok (form);
        } catch (PagesApiException ex) {
            return StatusCode (ex.Status, new ApiErrorResponse (ex.Message, ex.Code));
        } catch (Exception ex) when (ex is not OperationCanceledException) {
            _logger.LogError (ex, "Не удалось открыть публичную форму");
            return StatusCode (500, new ApiErrorResponse ("An error occurred while processing the request.", "ERR202"));
        }
    }

    [HttpPost ("start")]
    public async Task<IActionResult> Start (string publicToken, CancellationToken cancellationToken)
    {
        try {
            // Checked before identity resolution, so a limited client triggers no service calls at
            // all.
            if (_rateLimiter.IsRateLimited (ClientIp (HttpContext))) {
                return StatusCode (429, new ApiErrorResponse ("Rate limit reached", "ERR888"));
            }

            var userId = await ResolveUserIdAsync (cancellationToken).ConfigureAwait (false);
            // Runs after ResolveUserIdAsync, so on a first visit the identity lookup sees no
            // device cookie while the session already gets the newly minted uid.
            var deviceUid = EnsureDeviceUid ();
            var session = await _forms.StartAsync (publicToken, userId, deviceUid, cancellationToken).ConfigureAwait (false);
            return Ok (session);
        } catch (PagesApiException ex) {
            return StatusCode (ex.Status, new ApiErrorResponse (ex.Message, ex.Code));
        } catch (Exception ex) when (ex is not OperationCanceledException) {
            _logger.LogError (ex, "Не удалось начать заполнение формы");
            return StatusCode (500, new ApiErrorResponse ("Error starting form session", "ERR500"));
        }
    }

    [HttpPost ("submit")]
    public async Task<IActionResult> Submit (string publicToken, [FromBody] JObject body, CancellationToken cancellationToken)
    {
        try {
            if (_rateLimiter.IsRateLimited (ClientIp (HttpContext))) {
                return StatusCode (429, new ApiErrorResponse ("Rate limit reached", "ERR888"));
            }

            var userId = await ResolveUserIdAsync (cancellationToken).ConfigureAwait (false);
            var deviceUid = EnsureDeviceUid ();

            // sessionId is taken as-is when it is a JSON string; any other token type, such as the
            // number 42, is converted with ToString to "42"; a missing body or property leaves it
            // null.
            var request = new FormSubmitRequest {
                SessionId = body?["sessionId"]?.Type == JTokenType.String ? body["sessionId"].Value<string> () : body?["sessionId"]?.ToString (),
                Data = LastPresent (body, "data", "dataJson")
            };

            await _forms.SubmitAsync (publicToken, request, userId, deviceUid, cancellationToken).ConfigureAwait (false);
            return Ok (new ApiErrorResponse (
                true,
                "Form successfully submitted",
                "SUCCESS_FORM_SUBMIT"));
        } catch (PagesApiException ex) {
            return StatusCode (ex.Status, new ApiErrorResponse (ex.Message, ex.Code));
        } catch (Exception ex) when (ex is not OperationCanceledException) {
            _logger.LogError (ex, "Не удалось сохранить ответ на форму");
            return StatusCode (500, new ApiErrorResponse ("Error submitting form", "ERR500"));
        }
    }

    // The limiter key: RemoteIpAddress, else "unknown".
    internal static string ClientIp (HttpContext context)
    {
        ArgumentNullException.ThrowIfNull (context);
        // All requests without a remote address share the single "unknown" limiter bucket.
        return context.Connection.RemoteIpAddress?.ToString () ?? "unknown";
    }

    // Takes the LAST present property across the given aliases ("data" and "dataJson").
    private static JToken LastPresent (JObject body, params string[] names)
    {
        JToken last = null;
        if (body == null) {
            return null;
        }
        // Later matches overwrite earlier ones, so {"dataJson":1,"data":2} yields 2; a property
        // whose JSON value is null still counts as present and returns a null-typed token.
        foreach (var p in body.Properties ()) {
            if (Array.IndexOf (names, p.Name) >= 0) {
                last = p.Value;
            }
        }
        return last;
    }

    // Optional session (anonymous visitor is allowed).
    private Task<long?> ResolveUserIdAsync (CancellationToken cancellationToken)
        => _identity.ResolveUserIdAsync (HttpContext.GetAuthToken (), Request.Cookies [DeviceUidCookie], cancellationToken);

    private string EnsureDeviceUid ()
    {
        var uid = Request.Cookies [DeviceUidCookie];
        // A blank or whitespace-only cookie is treated as absent and replaced.
        if (!string.IsNullOrWhiteSpace (uid)) {
            return uid;
        }

        // The fresh uid is returned directly because the request's cookie collection will not
        // contain it until the next request.
        uid = Guid.NewGuid ().ToString ();

        // Long-lived device cookie.
        Response.Cookies.Append (DeviceUidCookie, uid, new CookieOptions {
            Path = "/",
            MaxAge = TimeSpan.FromDays (365),
            HttpOnly = false,
            Secure = true
        });

        return uid;
    }
}
