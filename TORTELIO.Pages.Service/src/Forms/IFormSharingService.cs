/*
 * Declares form sharing: searching users to invite, listing members, granting, changing and
 * revoking roles, listing forms shared with the actor, leaving a form and a soft delete.
 */
using TORTELIO.Pages.Service.Forms.Models;

namespace TORTELIO.Pages.Service.Forms;

public interface IFormSharingService
{
    Task<IReadOnlyList<ShareSearchUserDto>> SearchUsersAsync(
        Guid formId,
        string query,
        int offset,
        int limit,
        long actorId,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<FormMemberDto>> ListMembersAsync(
        Guid formId,
        long actorId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike UpdateRoleAsync and RevokeRoleAsync, the target user id here is nullable; role calls
    /// return a string.
    /// </summary>
    Task<string> GrantRoleAsync(
        Guid formId,
        long? userId,
        string role,
        long actorId,
        CancellationToken cancellationToken = default);

    Task<string> UpdateRoleAsync(
        Guid formId,
        long userId,
        string role,
        long actorId,
        CancellationToken cancellationToken = default);

    Task<string> RevokeRoleAsync(
        Guid formId,
        long userId,
        long actorId,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<SharedFormDto>> ListSharedAsync(
        int offset,
        int limit,
        long actorId,
        CancellationToken cancellationToken = default);

    Task LeaveAsync(Guid formId, long actorId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Reports status, success flag, message and code in a FormOperationResult rather than a bare
    /// Task.
    /// </summary>
    Task<FormOperationResult> SoftDeleteAsync(
        Guid formId,
        long actorId,
        CancellationToken cancellationToken = default);
}
