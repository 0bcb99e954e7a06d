/*
 * Serves the signed-in user's profile, language, workspaces and workspace favorites, keyed by
 * CurrentUser.Id and guarded by the user-role attribute. Every action is rate-limited per user id.
 * Each one validates its route values and then delegates to IUserProfileService. Actions marked
 * with UnexpectedApiError share one message and code for unexpected errors. The two workspace-list
 * actions lack that attribute and catch errors themselves, answering 429, 403, 404 and 500 with an
 * empty JSON array. Update and DeleteUser parse the id before consulting the limiter.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TORTELIO.Pages.Api.Host.Infrastructure;
using TORTELIO.Pages.Service.Common;
using TORTELIO.Pages.Service.Exceptions;
using TORTELIO.Pages.Service.Users;

namespace TORTELIO.Pages.Api.Host.Controllers;

[RequireUserRole]
public sealed class UserController : PagesControllerBase
{
    /// <summary>
    /// Calls go out for the current user; Update, UserWorkspaces and DeleteUser pass a route id
    /// only after checking it equals CurrentUser.Id, and General also passes a target id.
    /// </summary>
    private readonly IUserProfileService _profiles;
    private readonly IRateLimiter _rateLimiter;

    /// <summary>
    /// Shared by the UnexpectedApiError attributes and by JoinWorkspace's invalid-id reply.
    /// </summary>
    private const string ErrorMessage = "An error occurred while processing the request.";
    private const string ErrorCode = "ERR61";

    public UserController (IUserProfileService profiles, IRateLimiter rateLimiter)
    {
        _profiles = profiles;
        _rateLimiter = rateLimiter;
    }

    [HttpGet ("v1/users/me")]
    [UnexpectedApiError (ErrorMessage, ErrorCode)]
    public Task<IActionResult> Me (CancellationToken cancellationToken)
    {
        // Delegates with the literal "me", which GetUser accepts without numeric parsing.
        return GetUser ("me", cancellationToken);
    }

    [HttpGet ("v1/users/{userId}")]
    [UnexpectedApiError (ErrorMessage, ErrorCode)]
    public async Task<IActionResult> GetUser (string userId, CancellationToken cancellationToken)
    {
        if (IsRateLimited ()) {
            return RateLimited ();
        }

        // Only the format is checked: "me" in any letter case or an invariant integer such as
        // "123" passes, while "12a" is rejected. The profile loaded below is the current user's
        // whatever the value.
        if (!string.Equals (userId, "me", StringComparison.OrdinalIgnoreCase) && !TryParseLong (userId, out _)) {
            return BadRequest (new ApiErrorResponse ("Invalid user ID format", "ERR11"));
        }

        var profile = await _profiles.GetProfileAsync (CurrentUser.Id, cancellationToken).ConfigureAwait (false);
        return Ok (profile);
    }

    [HttpGet ("v1/{userId}/general")]
    [UnexpectedApiError (ErrorMessage, ErrorCode)]
    public async Task<IActionResult> General (string userId, CancellationToken cancellationToken)
    {
        if (IsRateLimited ()) {
            return RateLimited ();
        }

        // Unlike GetUser, "me" is not accepted here and yields 400.
        if (!TryParseLong (userId, out var parsedUserId)) {
            return BadRequest (new ApiErrorResponse ("Invalid user ID format", "ERR06"));
        }

        var general = await _profiles
            .GetGeneralAsync (parsedUserId, CurrentUser.Id, cancellationToken)
            .ConfigureAwait (false);
        return Ok (general);
    }

    [HttpPatch ("v1/users/lang")]
    [UnexpectedApiError (ErrorMessage, ErrorCode)]
    public async Task<IActionResult> UpdateLanguage ([FromBody] JObject request, CancellationToken cancellationToken)
    {
        if (IsRateLimited ()) {
            return RateLimited ();
        }

        // A lang that is a number, JSON null or missing is passed on as null rather than
        // converted.
        var lang = request?["lang"]?.Type == Newtonsoft.Json.Linq.JTokenType.String ? request["lang"].Value<string> () : null;

        await _profiles
            .UpdateLanguageAsync (CurrentUser.Id, lang, cancellationToken)
            .ConfigureAwait (false);

        return Ok (new JObject {
            ["success"] = true,
            ["message"] = "Language updated successfully"
        });
    }

    [HttpPatch ("v1/users/{userId}")]
    [UnexpectedApiError (ErrorMessage, ErrorCode)]
    public async Task<IActionResult> Update (string userId, [FromBody] JObject? updates, CancellationToken cancellationToken)
    {
        // A malformed id returns 400 before the limiter is consulted.
        if (!TryParseLong (userId, out var parsedUserId)) {
            return BadRequest (new ApiErrorResponse ("Invalid value for userId", "ERR_BAD_REQUEST"));
        }

        if (IsRateLimited ()) {
            return RateLimited ();
        }

        // Only the owner may update; any other well-formed id gets 403.
        if (parsedUserId != CurrentUser.Id) {
            return StatusCode (403, new ApiErrorResponse ("Access Denied", "ERR403"));
        }

        // A missing or null body becomes an empty JObject, so the service never receives null.
        await _profiles
            .UpdateAsync (parsedUserId, updates ?? new JObject (), cancellationToken)
            .ConfigureAwait (false);

        return Ok (new JObject {
            ["success"] = true,
            ["message"] = "User data updated successfully",
            ["code"] = "1"
        });
    }

    [HttpGet ("v1/users/workspaces-access")]
    public async Task<IActionResult> Workspaces (CancellationToken cancellationToken)
    {
        if (IsRateLimited ()) {
            // Errors here are empty JSON arrays instead of ApiErrorResponse, keeping the list
            // shape of the response.
            return StatusCode (429, System.Array.Empty<object>());
        }

        try {
            var workspaces = await _profiles
                .GetWorkspacesAsync (CurrentUser.Id, "ROLE_PARTICIPANT", cancellationToken)
                .ConfigureAwait (false);
            return Ok (workspaces);
        } catch (Exception ex) when (ex is not OperationCanceledException) {
            return StatusCode (500, System.Array.Empty<object>());
        }
    }

    [HttpGet ("v1/{userId}/workspaces")]
    public async Task<IActionResult> UserWorkspaces (long userId, CancellationToken cancellationToken)
    {
        if (IsRateLimited ()) {
            return StatusCode (429, System.Array.Empty<object>());
        }

        if (userId != CurrentUser.Id) {
            return StatusCode (403, System.Array.Empty<object>());
        }

        try {
            var workspaces = await _profiles.GetWorkspacesAsync (userId, "UNKNOWN", cancellationToken).ConfigureAwait (false);
            // An empty list is reported as 404 with an empty-array body; a non-empty list returns
            // 200.
            return workspaces.Count > 0 ? Ok (workspaces) : NotFound (System.Array.Empty<object>());
        } catch (Exception ex) when (ex is not OperationCanceledException) {
            return StatusCode (500, System.Array.Empty<object>());
        }
    }

    [HttpGet ("v1/workspaces-access/{workspaceId}/favorites")]
    [UnexpectedApiError (ErrorMessage, ErrorCode)]
    public async Task<IActionResult> WorkspaceFavorites (string workspaceId, CancellationToken cancellationToken)
    {
        if (IsRateLimited ()) {
            return RateLimited ();
        }

        // A non-GUID workspace id is answered with 403 here rather than 400.
        if (!Guid.TryParse (workspaceId, out var workspaceGuid)) {
            return StatusCode (403, new ApiErrorResponse ("Permission denied", "ERR14"));
        }

        var ids = await _profiles
            .GetWorkspaceFavoritesAsync (CurrentUser.Id, workspaceGuid, cancellationToken)
            .ConfigureAwait (false);
        return Ok (ids);
    }

    [HttpPost ("v1/workspaces-access/{workspaceId}/favorites/{pageId}")]
    [UnexpectedApiError (ErrorMessage, ErrorCode)]
    public async Task<IActionResult> AddWorkspaceFavorite (string workspaceId, string pageId, CancellationToken cancellationToken)
    {
        if (IsRateLimited ()) {
            return RateLimited ();
        }

        // Here an unparsable id becomes 404; pageId is forwarded without any format check.
        if (!Guid.TryParse (workspaceId, out var workspaceGuid)) {
            return NotFound (new ApiErrorResponse ("Workspace not found", "ERR16"));
        }

        await _profiles
            .AddWorkspaceFavoriteAsync (CurrentUser.Id, workspaceGuid, pageId, cancellationToken)
            .ConfigureAwait (false);

        return Ok ();
    }

    [HttpPost ("v1/users/workspaces-access/{workspaceId}")]
    [UnexpectedApiError (ErrorMessage, ErrorCode)]
    public async Task<IActionResult> JoinWorkspace (string workspaceId, CancellationToken cancellationToken)
    {
        if (IsRateLimited ()) {
            return RateLimited ();
        }

        if (!Guid.TryParse (workspaceId, out var workspaceGuid)) {
            // An unparsable id gets the generic 500 body built from the shared constants.
            return StatusCode (500, new ApiErrorResponse (ErrorMessage, ErrorCode));
        }

        await _profiles
            .JoinWorkspaceAsync (CurrentUser.Id, workspaceGuid, cancellationToken)
            .ConfigureAwait (false);

        return Ok ();
    }

    [HttpDelete ("v1/workspaces/{workspaceId}")]
    [UnexpectedApiError (ErrorMessage, ErrorCode)]
    public async Task<IActionResult> DeleteWorkspace (string workspaceId, CancellationToken cancellationToken)
    {
        if (IsRateLimited ()) {
            return RateLimited ();
        }

        if (!Guid.TryParse (workspaceId, out var workspaceGuid)) {
            return BadRequest (new ApiErrorResponse ("Invalid workspace ID format", "ERR08"));
        }

        await _profiles
            .DeleteWorkspaceAsync (CurrentUser.Id, workspaceGuid, cancellationToken)
            .ConfigureAwait (false);

        // Success carries no body (204).
        return NoContent ();
    }

    [HttpDelete ("v1/users/{userId}")]
    [UnexpectedApiError (ErrorMessage, ErrorCode)]
    public async Task<IActionResult> DeleteUser (string userId, CancellationToken cancellationToken)
    {
        // Same order as Update: format check, then limiter, then ownership.
        if (!TryParseLong (userId, out var parsedUserId)) {
            return BadRequest (new ApiErrorResponse ("Invalid value for userId", "ERR_BAD_REQUEST"));
        }

        if (IsRateLimited ()) {
            return RateLimited ();
        }

        if (parsedUserId != CurrentUser.Id) {
            return StatusCode (403, new ApiErrorResponse ("Access Denied", "ERR18"));
        }

        await _profiles
            .DeleteUserAsync (parsedUserId, cancellationToken)
            .ConfigureAwait (false);

        return NoContent ();
    }

    private bool IsRateLimited ()
    {
        // Keyed by the user id in invariant form, e.g. 42 becomes "42", so limits apply per
        // account rather than per IP.
        return _rateLimiter.IsRateLimited (CurrentUser.Id.ToString (CultureInfo.InvariantCulture));
    }

    private ObjectResult RateLimited ()
    {
        return StatusCode (429, new ApiErrorResponse ("Rate limit exceeded", "ERR888"));
    }

    private static bool TryParseLong (string value, out long result)
    {
        // NumberStyles.Integer allows surrounding whitespace and a leading sign, so " -5 " parses
        // to -5; values outside the long range fail.
        return long.TryParse (value, NumberStyles.Integer, CultureInfo.InvariantCulture, out result);
    }
}
