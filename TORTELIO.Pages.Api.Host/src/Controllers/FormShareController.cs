/*
 * Exposes HTTP endpoints under v1/forms for sharing a form with other users: searching candidates,
 * listing members, granting, changing and revoking roles, listing forms shared with the caller,
 * leaving a shared form and soft-deleting a form. Every action first asks the inherited rate
 * limiter and returns TooManyRequests when it refuses, before the sharing service is called. Each
 * action then passes its route, query and body values to IFormSharingService, along with
 * CurrentUser.Id as the acting user, and wraps the outcome in an HTTP result. The nested request
 * classes are the JSON bodies for granting and updating roles.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using TORTELIO.Pages.Api.Host.Infrastructure;
using TORTELIO.Pages.Service.Common;
using TORTELIO.Pages.Service.Forms;

namespace TORTELIO.Pages.Api.Host.Controllers;

[RequireUserRole]
[Route("v1/forms")]
public sealed class FormShareController : RateLimitedControllerBase
{
    private readonly IFormSharingService _sharing;

    /// <summary>
    /// The rate limiter is handed to the base class, which supplies the IsRateLimited check used at
    /// the start of each action.
    /// </summary>
    public FormShareController(IRateLimiter rateLimiter, IFormSharingService sharing) : base(rateLimiter)
    {
        _sharing = sharing;
    }

    [HttpGet("{formId}/share/users")]
    [UnexpectedApiError("Failed to search users", "ERR_SEARCH")]
    public async Task<IActionResult> SearchUsers(Guid formId, string q = "", int offset = 0, int limit = 20, CancellationToken cancellationToken = default)
    {
        if (IsRateLimited()) {
            return TooManyRequests("Rate limit exceeded");
        }

        var list = await _sharing.SearchUsersAsync(formId, q, offset, limit, CurrentUser.Id, cancellationToken).ConfigureAwait(false);
        return Ok(list);
    }

    [HttpGet("{formId}/share/members")]
    [UnexpectedApiError("Failed to load list of form members", "ERR_LOAD")]
    public async Task<IActionResult> Members(Guid formId, CancellationToken cancellationToken)
    {
        if (IsRateLimited()) {
            return TooManyRequests("Rate limit exceeded");
        }

        var list = await _sharing.ListMembersAsync(formId, CurrentUser.Id, cancellationToken).ConfigureAwait(false);
        return Ok(list);
    }

    [HttpPost("{formId}/share/grant")]
    [UnexpectedApiError("Failed to grant role", "ERR_GRANT")]
    public async Task<IActionResult> Grant(Guid formId, [FromBody(EmptyBodyBehavior = Microsoft.AspNetCore.Mvc.ModelBinding.EmptyBodyBehavior.Allow)] GrantRoleRequest? body, CancellationToken cancellationToken)
    {
        if (IsRateLimited()) {
            return TooManyRequests("Rate limit exceeded");
        }

        var message = await _sharing.GrantRoleAsync(formId, body?.UserId, body?.Role, CurrentUser.Id, cancellationToken).ConfigureAwait(false);
        // The text returned by the service becomes the message of a success response; this action
        // has no failure branch of its own.
        return Ok(new ApiResponse(success: true, message: message));
    }

    [HttpPatch("{formId}/share/users/{userId}")]
    [UnexpectedApiError("Failed to update role", "ERR_PATCH")]
    public async Task<IActionResult> UpdateRole(Guid formId, long userId, [FromBody(EmptyBodyBehavior = Microsoft.AspNetCore.Mvc.ModelBinding.EmptyBodyBehavior.Allow)] UpdateRoleRequest? body, CancellationToken cancellationToken)
    {
        if (IsRateLimited()) {
            return TooManyRequests("Rate limit exceeded");
        }

        var message = await _sharing.UpdateRoleAsync(formId, userId, body?.Role, CurrentUser.Id, cancellationToken).ConfigureAwait(false);
        return Ok(new ApiResponse(success: true, message: message));
    }

    [HttpDelete("{formId}/share/users/{userId}")]
    [UnexpectedApiError("Failed to revoke role", "ERR_REVOKE")]
    public async Task<IActionResult> RevokeRole(Guid formId, long userId, CancellationToken cancellationToken)
    {
        if (IsRateLimited()) {
            return TooManyRequests("Rate limit exceeded");
        }

        var message = await _sharing.RevokeRoleAsync(formId, userId, CurrentUser.Id, cancellationToken).ConfigureAwait(false);
        return Ok(new ApiResponse(success: true, message: message));
    }

    [HttpGet("root")]
    [UnexpectedApiError("Failed to load shared forms", "ERR_FORMS_ROOT")]
    public async Task<IActionResult> Root(int offset = 0, int limit = 50, CancellationToken cancellationToken = default)
    {
        if (IsRateLimited()) {
            return TooManyRequests("Rate limit exceeded");
        }

        var list = await _sharing.ListSharedAsync(offset, limit, CurrentUser.Id, cancellationToken).ConfigureAwait(false);
        return Ok(list);
    }

    [HttpDelete("me/shared/{formId}")]
    [UnexpectedApiError("Failed to remove", "ERR_LEAVE")]
    public async Task<IActionResult> Leave(Guid formId, CancellationToken cancellationToken)
    {
        if (IsRateLimited()) {
            return TooManyRequests("Rate limit exceeded");
        }

        await _sharing.LeaveAsync(formId, CurrentUser.Id, cancellationToken).ConfigureAwait(false);
        // The success message is fixed here because the service call returns no value that is
        // used.
        return Ok(new ApiResponse(success: true, message: "Removed from your space"));
    }

    /// <summary>
    /// Unlike the other actions, this one has no UnexpectedApiError attribute and maps failures
    /// itself in the catch below.
    /// </summary>
    [HttpDelete("{formId}/soft")]
    public async Task<IActionResult> SoftDelete(Guid formId, CancellationToken cancellationToken)
    {
        try {
            if (IsRateLimited()) {
                return TooManyRequests("Rate limit exceeded");
            }

            var result = await _sharing.SoftDeleteAsync(formId, CurrentUser.Id, cancellationToken).ConfigureAwait(false);
            // The service result chooses the HTTP status, so this one call can answer either with
            // success or with an error body that carries its own status, message and code.
            return StatusCode(result.Status, new ApiErrorResponse(result.Success, result.Message, result.Code));
        }
        catch (Exception ex) when (!(ex is OperationCanceledException) && !(ex is Service.Exceptions.PagesApiException)) {
            return StatusCode(StatusCodes.Status500InternalServerError, new ApiErrorResponse("Failed to soft-delete", "ERR_SOFT_DELETE"));
        }
    }

    /// <summary>
    /// Both properties are nullable, so a partial or empty JSON object still binds.
    /// </summary>
    public sealed class GrantRoleRequest
    {
        public long? UserId { get; set; }
        public string? Role { get; set; }
    }

    public sealed class UpdateRoleRequest
    {
        public string? Role { get; set; }
    }
}
