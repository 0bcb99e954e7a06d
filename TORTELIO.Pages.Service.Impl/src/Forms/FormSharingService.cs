/*
 * Manages who can reach a form: searching users to share with, listing members, granting, changing
 * and revoking direct roles, listing forms shared with the actor, leaving, and moving a form to
 * trash. Every dependency comes from one FormSharingDependencies bundle. Most public methods first
 * load a non-trashed form and check the actor's effective access through the access service.
 * Management operations require FULL, while listing members needs only VIEW. Writes to direct role
 * records and shortcuts go inside a unit-of-work transaction, so a role change and its shortcut
 * change are committed together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TORTELIO.Pages.Dal;
using TORTELIO.Pages.Dal.Entities;
using TORTELIO.Pages.Dal.Enums;
using TORTELIO.Pages.Dal.Forms;
using TORTELIO.Pages.Dal.Users;
using TORTELIO.Pages.Dal.Workspaces;
using TORTELIO.Pages.Service;
using TORTELIO.Pages.Service.Exceptions;
using TORTELIO.Pages.Service.Forms;
using TORTELIO.Pages.Service.Forms.Models;
using TORTELIO.Pages.Service.Workspaces;
using TORTELIO.Pages.Service.Impl.Common;

namespace TORTELIO.Pages.Service.Impl.Forms;

/// <summary>
/// Sharing, removal form access and moving a form to trash.
/// </summary>
public sealed class FormSharingService : IFormSharingService
{
    /// <summary>
    /// Single bundle of repositories and services; every data access in this class goes through it.
    /// </summary>
    private readonly FormSharingDependencies _deps;

    /// <summary>
    /// Upper bound that NormalizePageSize applies to both user search and the shared-forms list.
    /// </summary>
    private const int MaxPageSize = 50;
    /// <summary>
    /// Shared 403 message; callers vary only the error code.
    /// </summary>
    private const string AccessDenied = "Access denied";

    public FormSharingService(FormSharingDependencies dependencies)
    {
        _deps = dependencies;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<ShareSearchUserDto>> SearchUsersAsync(
        Guid formId,
        string? query,
        int offset,
        int limit,
        long actorId,
        CancellationToken cancellationToken = default)
    {
        // Method: search registered users for share dialog.
        //
        // Search modes:
        // - email with @         exact match first, email search fallback if not found
        // - anything else        search by term
        //
        // Exclusion: actorId is never returned (you can't grant yourself).
        // Emails of users outside the actor's workspaces are masked.
        var form = await FindActiveFormAsync(formId, cancellationToken).ConfigureAwait(false);
        // The form lookup and the FULL check run before the empty-query shortcut, so a blank query
        // on a missing form still yields 404 rather than an empty list.
        await AssertCanManageAsync(form, actorId, "ERR403", cancellationToken).ConfigureAwait(false);

        var term = query?.Trim() ?? string.Empty;
        // A null or whitespace-only query returns an empty list without touching the user
        // repository.
        if (term.Length == 0)
        {
            return Array.Empty<ShareSearchUserDto>();
        }

        // Negative offsets clamp to 0, and the value is handed to the repository as the page
        // together with the normalized size.
        var page = Math.Max(0, offset);
        var size = NormalizePageSize(limit);

        var existingRoles = await _deps.FormRoles
            .GetByFormAsync(formId, cancellationToken)
            .ConfigureAwait(false);

        // One user can appear in several role rows; grouping keeps the first row's role, so
        // ToDictionary never meets a duplicate key.
        var directRoles = existingRoles
            .GroupBy(r => r.UserId)
            .ToDictionary(g => g.Key, g => g.First().Role);

        IReadOnlyList<UserEntity> users;
        // An ordinal '@' check picks the email path. For example, "ann@x" first tries an exact
        // case-insensitive email lookup.
        if (term.Contains('@', StringComparison.Ordinal))
        {
            var exact = await _deps.Users
                .GetByEmailIgnoreCaseAsync(term, cancellationToken)
                .ConfigureAwait(false);

            // An exact hit returns just that one user regardless of page and size; only a miss
            // falls back to the paged email search.
            users = exact is not null
                ? new[] { exact }
                : await _deps.Users
                    .SearchByEmailAsync(term, page, size, cancellationToken)
                    .ConfigureAwait(false);
        }
        else
        {
            users = await _deps.Users
                .SearchAsync(term, page, size, cancellationToken)
                .ConfigureAwait(false);
        }

        // Workspace mates are resolved only for the users on this page. The hash set makes the
        // per-user lookup below constant time.
        var mateIds = await _deps.WorkspaceRoleRepository
            .GetWorkspaceMateIdsAsync(actorId, users.Select(u => u.Id).ToList(), cancellationToken)
            .ConfigureAwait(false);
        var mates = mateIds.ToHashSet();

        // The actor is dropped after paging, so a page can hold one fewer entry than size. An
        // email is shown in full when the user shares a workspace with the actor or when the query
        // equals that email ignoring case; otherwise EmailMask is applied. Users without a direct
        // role report NONE.
        return users
            .Where(u => u.Id != actorId)
            .Select(
                u => new ShareSearchUserDto
                {
                    UserId = u.Id,
                    FullName = u.Name,
                    Email = mates.Contains(u.Id) || string.Equals(u.Email, term, StringComparison.OrdinalIgnoreCase)
                        ? u.Email
                        : EmailMask.Mask(u.Email),
                    AvatarUrl = u.ProfilePictureUrl,
                    CurrentRole = directRoles.TryGetValue(u.Id, out var role) ? role : "NONE"
                })
            .ToList();
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<FormMemberDto>> ListMembersAsync(
        Guid formId,
        long actorId,
        CancellationToken cancellationToken = default)
    {
        // Method: build "who has access" list.
        //
        // Owner is placed first (role=OWNER), then the rest ordered by power
        // and name. Direct roles and user records are resolved into a single
        // DTO collection.
        var form = await FindActiveFormAsync(formId, cancellationToken).ConfigureAwait(false);

        // Only VIEW is needed to see the member list, unlike the FULL that the sharing operations
        // require.
        if (!await HasAsync(form, actorId, FormAccess.VIEW, cancellationToken).ConfigureAwait(false))
        {
            throw new ApiOperationException(403, AccessDenied, "ERR403");
        }

        var members = new List<FormMemberDto>();
        // The owner shown here is the workspace's primary owner from ResolveOwnerIdAsync, not
        // form.UserId.
        var ownerId = await ResolveOwnerIdAsync(form, cancellationToken).ConfigureAwait(false);
        var roles = await _deps.FormRoles
            .GetByFormAsync(formId, cancellationToken)
            .ConfigureAwait(false);

        // A null owner becomes 0 and is filtered out along with any other 0 id. Distinct stops the
        // owner from being fetched twice when they also hold a direct role.
        var ids = roles.Select(r => r.UserId)
            .Append(ownerId ?? 0L)
            .Where(id => id != 0)
            .Distinct()
            .ToList();

        // Ids absent from the repository result get no map entry and are skipped below.
        var userMap = (await _deps.Users
            .GetByIdsAsync(ids, cancellationToken)
            .ConfigureAwait(false))
            .ToDictionary(u => u.Id);

        // The owner is added first, so the Any check in the loop skips any direct role row for the
        // same user.
        if (ownerId.HasValue && userMap.TryGetValue(ownerId.Value, out var owner))
        {
            members.Add(ToMember(owner, "OWNER"));
        }

        foreach (var role in roles)
        {
            // Rows set to NONE by UpdateRoleAsync are excluded here. The Any check also drops
            // repeated rows for one user, keeping the first one.
            if (role.Role == "NONE" || members.Any(m => m.UserId == role.UserId))
            {
                continue;
            }

            if (userMap.TryGetValue(role.UserId, out var user))
            {
                members.Add(ToMember(user, role.Role));
            }
        }

        // RolePower ranks OWNER (4) above FULL, EDIT and VIEW, and unknown roles rank 0. Ties sort
        // by name ignoring case, with null names treated as empty. For example, FULL "bob" and
        // FULL "Alice" come out as Alice, then bob.
        return members
            .OrderByDescending(m => RolePower(m.Role))
            .ThenBy(m => m.Name ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <inheritdoc />
    public async Task<string> GrantRoleAsync(
        Guid formId,
        long? userId,
        string? role,
        long actorId,
        CancellationToken cancellationToken = default)
    {
        // Method: explicitly add FWS record and ensure shortcut.
        // Validation: required userId/role, user exists, and not owner.
        var form = await FindActiveFormAsync(formId, cancellationToken).ConfigureAwait(false);
        await AssertCanManageAsync(form, actorId, "ERR403", cancellationToken).ConfigureAwait(false);

        // The checks run in this order: FULL access, body presence, role parsing, owner, then user
        // existence. So an invalid role yields 400 before a missing user would yield 404.
        if (userId is null || role is null)
        {
            throw new ApiOperationException(400, "Missing userId/role", "ERR_BODY");
        }

        // ParseRole throws 400 ERR_ROLE for text that FormSortModes.TryParse rejects.
        var access = ParseRole(role);

        // Rejects the workspace's primary owner with 400 ERR_OWNER; the target is not compared
        // with form.UserId.
        await AssertNotOwnerAsync(form, userId.Value, "Owner cannot be granted a role", cancellationToken)
                .ConfigureAwait(false);

        var user = await _deps.Users.GetByIdAsync(userId.Value, cancellationToken).ConfigureAwait(false);
        if (user is null)
        {
            throw new ApiOperationException(404, "User not found", "ERR_USER");
        }

        // The role upsert and the shortcut creation share one transaction, which is committed only
        // if neither throws.
        await using var transaction = await _deps.UnitOfWork.BeginAsync(cancellationToken).ConfigureAwait(false);

        // Upsert creates or overwrites the direct record, so granting to an existing member
        // replaces their role. The enum name is stored as the role string with a local timestamp.
        await _deps.FormRoles
            .UpsertAsync(userId.Value, formId, access.ToString(), DateTime.Now, cancellationToken)
            .ConfigureAwait(false);

        // No shortcut is created when the form has no workspace.
        await EnsureShortcutAsync(form, userId.Value, cancellationToken).ConfigureAwait(false);

        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);

        return $"Granted {access}";
    }

    /// <inheritdoc />
    public async Task<string> UpdateRoleAsync(
        Guid formId,
        long userId,
        string? role,
        long actorId,
        CancellationToken cancellationToken = default)
    {
        // Method: change role on an existing direct FWS record.
        // Role=NONE also removes the user's shortcut.
        var form = await FindActiveFormAsync(formId, cancellationToken).ConfigureAwait(false);
        await AssertCanManageAsync(form, actorId, "ERR403", cancellationToken).ConfigureAwait(false);

        if (role is null)
        {
            throw new ApiOperationException(400, "Missing role", "ERR_ROLE");
        }

        var access = ParseRole(role);

        // Here the user lookup runs before the owner check, the reverse of GrantRoleAsync.
        var user = await _deps.Users.GetByIdAsync(userId, cancellationToken).ConfigureAwait(false);
        if (user is null)
        {
            throw new ApiOperationException(500, "Failed to update role", "ERR_PATCH");
        }

        await AssertNotOwnerAsync(form, userId, "Cannot change role of owner", cancellationToken)
                .ConfigureAwait(false);

        await using var transaction = await _deps.UnitOfWork.BeginAsync(cancellationToken).ConfigureAwait(false);

        // UpsertAsync returns the previous role text, or null when no direct record existed, and
        // that choice drives the message below.
        var oldRole = await _deps.FormRoles
            .UpsertAsync(userId, formId, access.ToString(), DateTime.Now, cancellationToken)
            .ConfigureAwait(false);

        // NONE keeps a direct record with role NONE but deletes the shortcut; any other role makes
        // sure a shortcut exists.
        if (access == FormAccess.NONE)
        {
            await _deps.Shortcuts.DeleteAsync(userId, formId, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            await EnsureShortcutAsync(form, userId, cancellationToken).ConfigureAwait(false);
        }

        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);

        // For example, EDIT over an existing VIEW returns "Role changed VIEW -> EDIT"; with no
        // prior record it reports a created direct rule.
        return oldRole is null
            ? $"Role set: {access} (created direct rule)"
            : $"Role changed {oldRole} -> {access}";
    }

    /// <inheritdoc />
    public async Task<string> RevokeRoleAsync(
        Guid formId,
        long userId,
        long actorId,
        CancellationToken cancellationToken = default)
    {
        // Method: remove only direct record and shortcut.
        // If there is no direct record, return 404.
        var form = await FindActiveFormAsync(formId, cancellationToken).ConfigureAwait(false);
        // This operation reports denial with error code ERR_403.
        await AssertCanManageAsync(form, actorId, "ERR_403", cancellationToken).ConfigureAwait(false);

        var user = await _deps.Users.GetByIdAsync(userId, cancellationToken).ConfigureAwait(false);
        if (user is null)
        {
            throw new ApiOperationException(404, "User not found", "ERR_NOT_FOUND");
        }

        await AssertNotOwnerAsync(form, userId, "Cannot revoke owner", cancellationToken).ConfigureAwait(false);

        // The direct record is read before the transaction, so the 404 decision below depends on
        // this read and not on the delete.
        var direct = await _deps.FormRoles.GetAsync(userId, formId, cancellationToken).ConfigureAwait(false);

        await using var transaction = await _deps.UnitOfWork.BeginAsync(cancellationToken).ConfigureAwait(false);

        if (direct != null)
        {
            await _deps.FormRoles.DeleteAsync(userId, formId, cancellationToken).ConfigureAwait(false);
        }

        // Делает doStep { ... } то есть удаляет ярлык из воркспейса пользователя
        await _deps.Shortcuts.DeleteAsync(userId, formId, cancellationToken).ConfigureAwait(false);

        // The shortcut deletion is committed even when there was no direct record, and the 404 is
        // thrown only afterwards, so a leftover shortcut is still cleared.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);

        if (direct is null)
        {
            throw new ApiOperationException(404, "No direct access to revoke", "ERR_NO_ACCESS");
        }

        return "Revoked direct role";
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<SharedFormDto>> ListSharedAsync(
        int offset,
        int limit,
        long actorId,
        CancellationToken cancellationToken = default)
    {
        // Method: build "shared with me" list from shortcuts and effective access.
        //
        // Shortcut gives entry point; access service gives effective role.
        // Check `FormAccessService.Allows(effective, FormAccess.VIEW)` to ensure user
        // truly has view rights (not stale shortcut).
        var page = Math.Max(0, offset);
        // Here offset is a page index, not an item count: start below is offset times size.
        var size = NormalizePageSize(limit);

        var all = new List<SharedFormDto>();

        // All of the actor's shortcuts are walked and filtered in memory before paging, with one
        // form load and one access evaluation per shortcut.
        var shortcuts = await _deps.Shortcuts
            .GetByUserAsync(actorId, cancellationToken)
            .ConfigureAwait(false);

        foreach (var shortcut in shortcuts)
        {
            var form = await _deps.Forms
                .GetByIdAsync(shortcut.FormId, cancellationToken)
                .ConfigureAwait(false);

            // Missing or trashed forms are skipped, so shortcuts pointing at them never appear.
            if (form is null || FormMapper.IsDeleted(form))
            {
                continue;
            }

            var role = await _deps.Access
                .GetEffectiveAccessAsync(form, actorId, includePublicFallback: true, cancellationToken)
                .ConfigureAwait(false);

            // A shortcut alone is not enough; the effective access must allow VIEW. The reported
            // Role is that effective access, not the stored direct role.
            if (!FormAccessService.Allows(role, FormAccess.VIEW))
            {
                continue;
            }

            all.Add(
                new SharedFormDto
                {
                    Id = form.Id,
                    Name = form.Name,
                    Icon = form.Icon,
                    WorkspaceId = form.WorkspaceId,
                    IsPublic = form.IsPublic ?? false,
                    UpdatedAt = form.UpdatedAt,
                    SubmitCount = form.SubmitCount ?? 0,
                    Role = role.ToString()
                });
        }

        // The long product avoids int overflow for large offsets. For example, offset 2 and limit
        // 20 with 45 visible forms give start 40 and return Math.Min(20, 5) = 5 items; offset 3
        // gives start 60 and an empty list.
        var start = (long)page * size;
        if (start >= all.Count)
        {
            return Array.Empty<SharedFormDto>();
        }

        return all.GetRange((int)start, (int)Math.Min(size, all.Count - start));
    }

    /// <inheritdoc />
    public async Task LeaveAsync(Guid formId, long actorId, CancellationToken cancellationToken = default)
    {
        // Method: remove direct role and shortcut for self.
        // If no direct record exists, still remove shortcut (idempotent cleanup).
        await using var transaction = await _deps.UnitOfWork.BeginAsync(cancellationToken).ConfigureAwait(false);

        // No form is loaded and no access is checked, so this runs whether the form exists, is
        // trashed or is gone.
        await _deps.FormRoles.DeleteAsync(actorId, formId, cancellationToken).ConfigureAwait(false);
        await _deps.Shortcuts.DeleteAsync(actorId, formId, cancellationToken).ConfigureAwait(false);

        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<FormOperationResult> SoftDeleteAsync(
        Guid formId,
        long actorId,
        CancellationToken cancellationToken = default)
    {
        // Method: complex scenario with different rights.
        //
        // 1) form not found     -> 404.
        // 2) neither workspace owner nor FULL on form -> 403.
        // 3) already in trash   -> FULL non-owner leaves the form, otherwise nothing to do.
        // 4) workspace owner or form owner -> move to trash and clean all FWS/shortcuts.
        // 5) FULL on form       -> move form to user's active workspace and trash it there.
        //
        // Changes are committed in a single transaction.
        var form = await _deps.Forms.GetByIdAsync(formId, cancellationToken).ConfigureAwait(false);
        // Unlike the other operations, a missing form comes back as a 404 result instead of an
        // exception, and a trashed form is still accepted.
        if (form is null)
        {
            return new FormOperationResult(404, false, "Form not found", "ERR_FORM");
        }

        var me = await _deps.Users.GetByIdAsync(actorId, cancellationToken).ConfigureAwait(false);
        // A missing user record or a form without a workspace short-circuits to false without
        // calling the role service.
        var isWorkspaceOwner = me is not null && form.WorkspaceId is not null
            && await _deps.WorkspaceRoles.IsOwnerAsync(actorId, form.WorkspaceId.Value, cancellationToken)
                .ConfigureAwait(false);

        var canDeleteFormAccess = await _deps.Access
            .GetEffectiveAccessAsync(form, actorId, includePublicFallback: true, cancellationToken)
            .ConfigureAwait(false);
        // Access must equal FULL exactly, evaluated with the public fallback flag on.
        var isFullOnForm = canDeleteFormAccess == FormAccess.FULL;
        // Being form.UserId alone does not pass the check below; a form owner also needs workspace
        // ownership or FULL.
        var isFormOwner = form.UserId == actorId;

        if (!isWorkspaceOwner && !isFullOnForm)
        {
            return Forbidden();
        }

        // Every branch's writes share this transaction. The early returns after this point leave
        // without calling CommitAsync.
        await using var transaction = await _deps.UnitOfWork.BeginAsync(cancellationToken).ConfigureAwait(false);

        FormOperationResult result;
        // For a form already in trash, only a FULL user who is not form.UserId removes their own
        // direct record and shortcut. Everyone else gets a success result with no writes.
        if (FormMapper.IsDeleted(form))
        {
            if (isFullOnForm && !isFormOwner)
            {
                await _deps.FormRoles.DeleteAsync(actorId, formId, cancellationToken).ConfigureAwait(false);
                await _deps.Shortcuts.DeleteAsync(actorId, formId, cancellationToken).ConfigureAwait(false);
                result = new FormOperationResult(200, true, "Form removed from your space", "SUCCESS_FORM_LEAVE");
            }
            else
            {
                result = new FormOperationResult(200, true, "Already in trash", "SUCCESS_FORM_TRASH");
            }
        }
        else if (isWorkspaceOwner || isFormOwner)
        {
            // Workspace or form owners take this branch ahead of the FULL one, so a form owner who
            // also holds FULL trashes the form for everyone. Every direct record and shortcut of
            // the form is then cleared.
            await FormService.MoveToTrashAsync(_deps.Forms, form, cancellationToken).ConfigureAwait(false);
            await _deps.FormRoles.DeleteByFormAsync(formId, cancellationToken).ConfigureAwait(false);
            await _deps.Shortcuts.DeleteByFormAsync(formId, cancellationToken).ConfigureAwait(false);

            result = new FormOperationResult(200, true, "Form moved to owner's trash", "SUCCESS_FORM_TRASH");
        }
        else if (isFullOnForm)
        {
            // A missing user record also ends here, since me?.ActiveWorkspaceId is then null.
            if (string.IsNullOrWhiteSpace(me?.ActiveWorkspaceId))
            {
                return new FormOperationResult(400, false, "User has no active workspace", "ERR_NO_WS");
            }

            var oldOwnerId = form.UserId;

            // Guid.Parse throws FormatException if the trimmed id is not a GUID. The form is
            // reassigned to the actor's active workspace and to the actor before trashing, so it
            // lands in the actor's trash.
            form.WorkspaceId = Guid.Parse(me.ActiveWorkspaceId.Trim());
            form.UserId = actorId;

            await FormService.MoveToTrashAsync(_deps.Forms, form, cancellationToken).ConfigureAwait(false);

            // The previous form.UserId loses their direct record and shortcut. Nothing is deleted
            // when that id was null or was already the actor.
            if (oldOwnerId.HasValue && oldOwnerId.Value != actorId)
            {
                await _deps.FormRoles.DeleteAsync(oldOwnerId.Value, formId, cancellationToken).ConfigureAwait(false);
                await _deps.Shortcuts.DeleteAsync(oldOwnerId.Value, formId, cancellationToken).ConfigureAwait(false);
            }

            // The actor keeps FULL through a direct record, while their own shortcut is removed.
            await _deps.FormRoles.UpsertAsync(actorId, formId, FormAccess.FULL.ToString(), DateTime.Now, cancellationToken)
                .ConfigureAwait(false);
            await _deps.Shortcuts.DeleteAsync(actorId, formId, cancellationToken).ConfigureAwait(false);

            result = new FormOperationResult(200, true, "Form moved to trash", "SUCCESS_FORM_SOFT_USER");
        }
        else
        {
            return Forbidden();
        }

        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);

        return result;
    }

    /// <summary>
    /// 403 outcome for SoftDeleteAsync, returned as a result rather than thrown.
    /// </summary>
    private static FormOperationResult Forbidden() =>
        new(403, false, "You can't move this form to trash", "ERR403");

    /// <summary>
    /// Copies the user's identity fields into a member entry; the caller supplies the role.
    /// </summary>
    private static FormMemberDto ToMember(UserEntity user, string role) =>
        new()
        {
            UserId = user.Id,
            Email = user.Email,
            Name = user.Name,
            AvatarUrl = user.ProfilePictureUrl,
            Role = role
        };

    /// <summary>
    /// Ranking used only to order ListMembersAsync output; higher values sort first.
    /// </summary>
    private static int RolePower(string role) => role switch
    {
        "OWNER" => 4,
        "FULL" => 3,
        "EDIT" => 2,
        "VIEW" => 1,
        _ => 0
    };

    /// <summary>
    /// Clamps to 1..50. For example, 0 becomes 1, 20 stays 20 and 200 becomes 50.
    /// </summary>
    private static int NormalizePageSize(int limit) =>
        Math.Min(MaxPageSize, Math.Max(1, limit));

    private static FormAccess ParseRole(string value)
    {
        if (!FormSortModes.TryParse(value, out FormAccess role))
        {
            throw new ApiOperationException(400, "Invalid role", "ERR_ROLE");
        }

        return role;
    }

    private async Task<FormEntity> FindActiveFormAsync(Guid formId, CancellationToken cancellationToken)
    {
        var form = await _deps.Forms.GetByIdAsync(formId, cancellationToken).ConfigureAwait(false);
        // Trashed forms get the same 404 ERR_FORM as missing ones.
        if (form is null || FormMapper.IsDeleted(form))
        {
            throw new ApiOperationException(404, "Form not found", "ERR_FORM");
        }

        return form;
    }

    private async Task<bool> HasAsync(
        FormEntity form,
        long actorId,
        FormAccess need,
        CancellationToken cancellationToken)
    {
        // Always evaluates with includePublicFallback set to true.
        var access = await _deps.Access
            .GetEffectiveAccessAsync(form, actorId, includePublicFallback: true, cancellationToken)
            .ConfigureAwait(false);

        return FormAccessService.Allows(access, need);
    }

    private async Task AssertCanManageAsync(
        FormEntity form,
        long actorId,
        string code,
        CancellationToken cancellationToken)
    {
        // Managing means the effective access allows FULL according to FormAccessService.Allows.
        if (!await HasAsync(form, actorId, FormAccess.FULL, cancellationToken).ConfigureAwait(false))
        {
            throw new ApiOperationException(403, AccessDenied, code);
        }
    }

    private async Task<long?> ResolveOwnerIdAsync(
        FormEntity form,
        CancellationToken cancellationToken)
    {
        // A missing workspace id or an unknown workspace yields no owner. AssertNotOwnerAsync then
        // passes, and ListMembersAsync shows no OWNER entry.
        if (form.WorkspaceId is null)
        {
            return null;
        }

        var workspace = await _deps.Workspaces
            .GetByIdAsync(form.WorkspaceId.Value, cancellationToken)
            .ConfigureAwait(false);

        return workspace is null
            ? null
            : await _deps.WorkspaceRoleRepository
                .GetPrimaryOwnerIdAsync(workspace.Id, cancellationToken)
                .ConfigureAwait(false);
    }

    /// <summary>
    /// Prevents changing FWS for workspace owner.
    /// </summary>
    private async Task AssertNotOwnerAsync(
        FormEntity form,
        long userId,
        string message,
        CancellationToken cancellationToken)
    {
        var ownerId = await ResolveOwnerIdAsync(form, cancellationToken).ConfigureAwait(false);
        // A null ownerId never equals userId, so forms without a resolvable owner never raise this
        // error.
        if (ownerId == userId)
        {
            throw new ApiOperationException(400, message, "ERR_OWNER");
        }
    }

    /// <summary>
    /// Creates shortcut for the user so form appears in "SharedWithMe".
    /// </summary>
    private Task EnsureShortcutAsync(
        FormEntity form,
        long userId,
        CancellationToken cancellationToken)
    {
        // EnsureAsync needs a workspace id, so forms outside any workspace get no shortcut and a
        // completed task is returned.
        if (form.WorkspaceId is null)
        {
            return Task.CompletedTask;
        }

        // Returned without awaiting; callers await it inside their transaction.
        return _deps.Shortcuts.EnsureAsync(
            userId,
            form.Id,
            form.WorkspaceId.Value,
            DateTime.Now,
            cancellationToken);
    }
}
