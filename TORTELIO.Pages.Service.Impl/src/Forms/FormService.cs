/*
 * Manages forms within workspaces: creating them, reading them, editing their editor and UI
 * configs and settings, moving them to trash, deleting them for good, restoring them, listing a
 * workspace's trash and publishing them at a public link. Most operations load the entity through
 * IFormRepository, check that it exists and whether it is soft-deleted, then check permission in
 * one of two ways. One is the effective per-form access from IFormAccessService, via CanAsync. The
 * other is creator-or-workspace-manager status, via IsOwnerOrManagerAsync. Changes are written
 * through SaveAsync, which stamps UpdatedAt, and failures surface as exceptions carrying an HTTP
 * status code.
 */
using TORTELIO.Pages.Service.Exceptions;
using TORTELIO.Pages.Dal.Entities;
using TORTELIO.Pages.Dal.Enums;
using TORTELIO.Pages.Dal.Forms;
using TORTELIO.Pages.Dal.Users;
using TORTELIO.Pages.Dal.Workspaces;
using TORTELIO.Pages.Service.Forms;
using TORTELIO.Pages.Service.Forms.Models;
using TORTELIO.Pages.Service.Impl.Common;
using TORTELIO.Pages.Service.Workspaces;

namespace TORTELIO.Pages.Service.Impl.Forms;

public sealed class FormService : IFormService
{
    private readonly IFormRepository _forms;
    private readonly IUserRepository _users;
    private readonly IWorkspaceRepository _workspaces;
    private readonly IWorkspaceRoleService _workspaceRoles;
    /// <summary>
    /// Supplies the effective access level for an actor on a form, plus a separate edit check that
    /// takes only the form id.
    /// </summary>
    private readonly IFormAccessService _access;
    /// <summary>
    /// Shared 404 message; the error code passed alongside it differs between methods.
    /// </summary>
    private const string NotFound = "Form not found";

    public FormService(IFormRepository forms, IUserRepository users, IWorkspaceRepository workspaces, IWorkspaceRoleService workspaceRoles, IFormAccessService access)
    {
        _forms = forms;
        _users = users;
        _workspaces = workspaces;
        _workspaceRoles = workspaceRoles;
        _access = access;
    }

    /// <summary>
    /// Checks run in a fixed order, and the first failure decides the status: missing body or a
    /// parentId gives 400, no workspaceId gives 400, unknown workspace gives 404, unknown user
    /// gives 401, and a disallowed role gives 403.
    /// </summary>
    public async Task<FormDto> CreateAsync(CreateFormRequest request, long userId, CancellationToken cancellationToken = default)
    {
        var body = request ?? throw new ResponseStatusException(400, "Request body is required");
        if (body.ParentId is not null)
            throw new ResponseStatusException(400, "Forms do not support parentId");
        if (body.WorkspaceId is null)
            throw new ResponseStatusException(400, "workspaceId is required");

        var workspace = await _workspaces.GetByIdAsync(body.WorkspaceId.Value, cancellationToken).ConfigureAwait(false)
            ?? throw new ResponseStatusException(404, "Workspace not found");
        if (await _users.GetByIdAsync(userId, cancellationToken).ConfigureAwait(false) is null)
            throw new ResponseStatusException(401, "User not found");
        var role = await _workspaceRoles.GetRoleAsync(userId, workspace.Id, cancellationToken).ConfigureAwait(false);
        // Any role outside these three, including a null result from GetRoleAsync, is refused.
        if (role != "ROLE_OWNER" && role != "ROLE_ADMIN" && role != "ROLE_PARTICIPANT")
            throw new ResponseStatusException(403, "You do not have permission to create forms in this workspace");
        // When the time limit is off, any supplied TimeLimitSeconds is dropped and null is stored;
        // when it is on, the value must be at least 1.
        var timeLimitEnabled = body.TimeLimitEnabled ?? false;
        int? timeLimitSeconds = null;
        if (timeLimitEnabled)
        {
            if (body.TimeLimitSeconds is null || body.TimeLimitSeconds < 1)
                throw new ResponseStatusException(400, "timeLimitSeconds must be greater than 0 when timeLimitEnabled is true");
            timeLimitSeconds = body.TimeLimitSeconds;
        }

        // With no explicit order, the form goes after the creating user's last order. For example,
        // a last order of 4 gives 5, and no forms at all gives -1 + 1 = 0.
        var order = body.Order ?? (await _forms.GetLastOrderAsync(userId, cancellationToken).ConfigureAwait(false) ?? -1) + 1;
        // New forms start private with zero submissions; a blank name becomes "Untitled", configs
        // pass through UnsafeLinks.CleanJsonText, and a public token is assigned up front.
        var form = new FormEntity
        {
            Id = Guid.NewGuid(),
            UserId = userId,
            Name = string.IsNullOrWhiteSpace(body.Name) ? "Untitled" : body.Name.Trim(),
            EditorConfig = UnsafeLinks.CleanJsonText(body.EditorConfig),
            UiConfig = UnsafeLinks.CleanJsonText(body.UiConfig),
            Icon = body.Icon,
            WorkspaceId = workspace.Id,
            Order = order,
            CreatedAt = DateTime.Now,
            IsDeleted = false,
            IsPublic = false,
            SubmitCount = 0,
            TimeLimitEnabled = timeLimitEnabled,
            TimeLimitSeconds = timeLimitSeconds,
            PublicLang = string.IsNullOrWhiteSpace(body.PublicLang) ? null : body.PublicLang.Trim(),
            AuthRequired = body.AuthRequired ?? false,
            SingleSubmissionOnly = body.SingleSubmissionOnly ?? false,
            PublicToken = FormMapper.NewPublicToken()
        };
        await _forms.InsertAsync(form, cancellationToken).ConfigureAwait(false);
        // The DTO is built from the in-memory entity just inserted, with no re-read.
        return FormMapper.ToDto(form);
    }

    /// <summary>
    /// A trashed form is shown only to its creator or a workspace owner or admin; anyone else gets
    /// the same 404 as for a missing form.
    /// </summary>
    public async Task<FormDto> GetAsync(Guid formId, long actorId, CancellationToken cancellationToken = default)
    {
        var form = await _forms.GetByIdAsync(formId, cancellationToken).ConfigureAwait(false)
            ?? throw new ApiOperationException(404, NotFound, "ERR404");
        if (FormMapper.IsDeleted(form))
        {
            if (!await IsOwnerOrManagerAsync(form, actorId, cancellationToken).ConfigureAwait(false))
                throw new ApiOperationException(404, NotFound, "ERR404");
            return FormMapper.ToDto(form);
        }
        // Live forms need VIEW access, resolved with the public fallback flag set.
        var access = await _access.GetEffectiveAccessAsync(form, actorId, includePublicFallback: true, cancellationToken).ConfigureAwait(false);
        if (!FormAccessService.Allows(access, FormAccess.VIEW))
            throw new ApiOperationException(403, "You don't have permission to view this form", "ERR403");
        return FormMapper.ToDto(form);
    }

    /// <summary>
    /// Both config getters go through GetEditableAsync, so reading a config needs EDIT access
    /// rather than VIEW.
    /// </summary>
    public async Task<string?> GetEditorConfigAsync(Guid formId, long actorId, CancellationToken cancellationToken = default)
        => (await GetEditableAsync(formId, actorId, cancellationToken).ConfigureAwait(false)).EditorConfig;

    public async Task<string?> GetUiConfigAsync(Guid formId, long actorId, CancellationToken cancellationToken = default)
        => (await GetEditableAsync(formId, actorId, cancellationToken).ConfigureAwait(false)).UiConfig;

    /// <summary>
    /// Here permission is checked before deletion state, so on a trashed form an actor without EDIT
    /// gets 403 and one with EDIT gets 404. A null editorConfig is accepted and stored.
    /// </summary>
    public async Task UpdateEditorConfigAsync(Guid formId, string? editorConfig, long actorId, CancellationToken cancellationToken = default)
    {
        var form = await _forms.GetByIdAsync(formId, cancellationToken).ConfigureAwait(false)
            ?? throw new ApiOperationException(404, NotFound, "ERR103");
        if (!await CanAsync(form, actorId, FormAccess.EDIT, cancellationToken).ConfigureAwait(false))
            throw new ApiOperationException(403, "Youn don't have permission to edit this form", "ERR403");
        if (FormMapper.IsDeleted(form))
            throw new ApiOperationException(404, NotFound, "ERR404");
        // Cleaning happens before the comparison, so a request whose text matches the stored
        // cleaned text writes nothing and leaves UpdatedAt untouched.
        editorConfig = UnsafeLinks.CleanJsonText(editorConfig);
        if (string.Equals(form.EditorConfig, editorConfig, StringComparison.Ordinal))
            return;
        form.EditorConfig = editorConfig;
        await SaveAsync(form, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Partial update: a null field in the request means "leave unchanged". Permission is checked
    /// by id before the form is loaded.
    /// </summary>
    public async Task UpdateAsync(Guid formId, UpdateFormRequest request, long actorId, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (!await _access.CanEditAsync(formId, actorId, cancellationToken).ConfigureAwait(false))
            throw new ApiOperationException(403, "You don't have permission to edit this form", "ERR403");
        var form = await _forms.GetByIdAsync(formId, cancellationToken).ConfigureAwait(false)
            ?? throw new ApiOperationException(404, NotFound, "ERR105");
        if (FormMapper.IsDeleted(form))
            throw new ApiOperationException(400, "Form is deleted", "ERR_STATE");

        // Each Set call runs regardless of earlier results, because |= does not short-circuit, and
        // dirty ends up true if any field changed.
        var dirty = false;
        dirty |= Set(request.Name, form.Name, v => form.Name = v);
        dirty |= Set(UnsafeLinks.CleanJsonText(request.EditorConfig), form.EditorConfig, v => form.EditorConfig = v);
        dirty |= Set(UnsafeLinks.CleanJsonText(request.UiConfig), form.UiConfig, v => form.UiConfig = v);
        // Icon is the only field using an explicit presence flag, so a request can set it to null
        // to clear it.
        if (request.IconPresent && !string.Equals(form.Icon, request.Icon, StringComparison.Ordinal))
        {
            form.Icon = request.Icon;
            dirty = true;
        }
        // TimeLimitEnabled and TimeLimitSeconds are applied independently of each other.
        dirty |= Set(request.TimeLimitEnabled, form.TimeLimitEnabled, v => form.TimeLimitEnabled = v);
        if (request.TimeLimitSeconds is not null && request.TimeLimitSeconds != form.TimeLimitSeconds)
        {
            form.TimeLimitSeconds = request.TimeLimitSeconds;
            dirty = true;
        }
        dirty |= Set(request.AuthRequired, form.AuthRequired, v => form.AuthRequired = v);
        dirty |= Set(request.SingleSubmissionOnly, form.SingleSubmissionOnly, v => form.SingleSubmissionOnly = v);
        // Nothing is written when every field already matched.
        if (dirty) await SaveAsync(form, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Only the creator or a workspace owner or admin may delete. A permanent delete removes the
    /// row whether or not the form is in trash. A soft delete of an already-trashed form changes
    /// nothing and reports AlreadyInTrash.
    /// </summary>
    public async Task<FormDeleteOutcome> DeleteAsync(Guid formId, bool permanently, long actorId, CancellationToken cancellationToken = default)
    {
        var form = await _forms.GetByIdAsync(formId, cancellationToken).ConfigureAwait(false)
            ?? throw new ApiOperationException(404, NotFound, "ERR404");
        if (!await IsOwnerOrManagerAsync(form, actorId, cancellationToken).ConfigureAwait(false))
            throw new ApiOperationException(403, "Only owner can delete form", "ERR403");
        if (permanently)
        {
            await _forms.DeleteAsync(form.Id, cancellationToken).ConfigureAwait(false);
            return FormDeleteOutcome.PermanentlyDeleted;
        }
        if (FormMapper.IsDeleted(form)) return FormDeleteOutcome.AlreadyInTrash;
        await MoveToTrashAsync(form, cancellationToken).ConfigureAwait(false);
        return FormDeleteOutcome.MovedToTrash;
    }

    /// <summary>
    /// Restore requires both the IsDeleted flag and DeletedAt to be set, and clears both. IsPublic
    /// stays false after MoveToTrashAsync, so a restored form must be published again.
    /// </summary>
    public async Task RestoreAsync(Guid formId, long actorId, CancellationToken cancellationToken = default)
    {
        var form = await _forms.GetByIdAsync(formId, cancellationToken).ConfigureAwait(false)
            ?? throw new ApiOperationException(404, NotFound, "ERR404");
        if (!await IsOwnerOrManagerAsync(form, actorId, cancellationToken).ConfigureAwait(false))
            throw new ApiOperationException(403, "You don't have permission to restore this form", "ERR403");
        if (form.DeletedAt is null || !form.IsDeleted)
            throw new ApiOperationException(400, "Form is not deleted", "ERR_STATE");
        form.IsDeleted = false;
        form.DeletedAt = null;
        await SaveAsync(form, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Only the workspace owner may see the trash; admins are refused here even though
    /// IsOwnerOrManagerAsync lets them delete and restore.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, object?>> GetTrashAsync(Guid workspaceId, int offset, int limit, string? query, long actorId, CancellationToken cancellationToken = default)
    {
        if (await _workspaces.GetByIdAsync(workspaceId, cancellationToken).ConfigureAwait(false) is null)
            throw new InvalidOperationException("Workspace not found");
        if (!await _workspaceRoles.IsOwnerAsync(actorId, workspaceId, cancellationToken).ConfigureAwait(false))
            throw new ApiOperationException(403, "Only owner can view workspace trash", "ERR403");
        // Clamping keeps the division below safe: a limit of 0 or less becomes 1, and a negative
        // offset becomes 0.
        var size = Math.Max(1, limit);
        var page = Math.Max(0, offset);
        var safeQuery = string.IsNullOrWhiteSpace(query) ? null : query.Trim();
        // The clamped offset is passed on as the page argument and reported as both offset and
        // page in the result.
        var (forms, total) = await _forms.GetTrashPageAsync(workspaceId, safeQuery, page, size, cancellationToken).ConfigureAwait(false);
        // totalPages rounds up: total 25 with limit 10 gives (25 + 9) / 10 = 3, and total 0 gives
        // 0.
        return new Dictionary<string, object?>
        {
            ["pagination"] = new Dictionary<string, object?> { ["offset"] = page, ["page"] = page, ["limit"] = size, ["total"] = total, ["totalPages"] = (int)((total + size - 1) / size) },
            ["forms"] = forms.Select(f => new Dictionary<string, object?> { ["id"] = f.Id.ToString(), ["title"] = f.Name, ["icon"] = f.Icon, ["deletedAt"] = f.DeletedAt }).ToList()
        };
    }
    /// <summary>
    /// Changing visibility needs FULL access and a live form. Unpublishing keeps the token,
    /// PublishedAt and PublicLang, so republishing reuses the same link.
    /// </summary>
    public async Task SetPublicAsync(Guid formId, bool isPublic, long actorId, Func<Task<string?>> resolveLanguage, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(resolveLanguage);
        var form = await _forms.GetByIdAsync(formId, cancellationToken).ConfigureAwait(false)
            ?? throw new ApiOperationException(404, NotFound, "ERR404");
        if (!await CanAsync(form, actorId, FormAccess.FULL, cancellationToken).ConfigureAwait(false))
            throw new ApiOperationException(403, "You don't have permission to edit this form", "ERR403");
        if (FormMapper.IsDeleted(form))
            throw new InvalidOperationException("Cannot change visibility for deleted form");
        // A null IsPublic counts as not public.
        var wasPublic = form.IsPublic == true;
        var dirty = wasPublic != isPublic;
        form.IsPublic = isPublic;
        if (isPublic)
        {
            // PublishedAt is stamped only on the transition from private to public, not when an
            // already public form is published again.
            if (!wasPublic) form.PublishedAt = DateTime.Now;
            dirty |= await EnsurePublicTokenAsync(form, cancellationToken).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(form.PublicLang))
            {
                // The caller's language callback runs only while publishing and only when no
                // language is stored, so it is skipped otherwise.
                form.PublicLang = await resolveLanguage().ConfigureAwait(false);
                dirty = true;
            }
        }
        if (dirty) await SaveAsync(form, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the link only for a live, already public form, with deletion checked before
    /// permission. A missing token is generated and saved first, and the URL is a relative path
    /// built from the token.
    /// </summary>
    public async Task<PublicFormLink> GetPublicLinkAsync(Guid formId, long actorId, CancellationToken cancellationToken = default)
    {
        var form = await _forms.GetByIdAsync(formId, cancellationToken).ConfigureAwait(false)
            ?? throw new ApiOperationException(404, NotFound, "ERR404");
        if (FormMapper.IsDeleted(form))
            throw new ApiOperationException(404, NotFound, "ERR404");
        if (!await CanAsync(form, actorId, FormAccess.FULL, cancellationToken).ConfigureAwait(false))
            throw new ApiOperationException(403, "You don't have permission to manage this form", "ERR403");
        if (form.IsPublic != true)
            throw new ApiOperationException(409, "Form is not public", "ERR_FORM_NOT_PUBLIC");
        if (await EnsurePublicTokenAsync(form, cancellationToken).ConfigureAwait(false))
            await SaveAsync(form, cancellationToken).ConfigureAwait(false);
        return new PublicFormLink { PublicToken = form.PublicToken, PublicUrl = "/f/" + form.PublicToken };
    }

    /// <summary>
    /// Static and internal so other code in the assembly can trash a form through its own
    /// repository. An earlier DeletedAt is kept, the form is unpublished, and UpdatedAt shares the
    /// same timestamp as DeletedAt.
    /// </summary>
    internal static Task MoveToTrashAsync(IFormRepository forms, FormEntity form, CancellationToken cancellationToken)
    {
        var now = DateTime.Now;
        form.DeletedAt ??= now;
        form.IsDeleted = true;
        form.IsPublic = false;
        form.UpdatedAt = now;
        return forms.UpdateAsync(form, cancellationToken);
    }

    private Task MoveToTrashAsync(FormEntity form, CancellationToken cancellationToken) => MoveToTrashAsync(_forms, form, cancellationToken);

    /// <summary>
    /// Resolves a form for config access: a missing form gives 404, a trashed form gives 404, and
    /// missing EDIT access gives 403, in that order.
    /// </summary>
    private async Task<FormEntity> GetEditableAsync(Guid formId, long actorId, CancellationToken cancellationToken)
    {
        var form = await _forms.GetByIdAsync(formId, cancellationToken).ConfigureAwait(false)
            ?? throw new ApiOperationException(404, NotFound, "ERR101");
        if (FormMapper.IsDeleted(form))
            throw new ApiOperationException(404, NotFound, "ERR404");
        if (!await CanAsync(form, actorId, FormAccess.EDIT, cancellationToken).ConfigureAwait(false))
            throw new ApiOperationException(403, "You don't have permission to edit this form", "ERR403");
        return form;
    }

    private async Task<bool> CanAsync(FormEntity form, long actorId, FormAccess need, CancellationToken cancellationToken)
    {
        var access = await _access.GetEffectiveAccessAsync(form, actorId, includePublicFallback: true, cancellationToken).ConfigureAwait(false);
        return FormAccessService.Allows(access, need);
    }

    /// <summary>
    /// The creator always qualifies; otherwise workspace owner or admin status is needed, and a
    /// form without a workspace qualifies no one else.
    /// </summary>
    private async Task<bool> IsOwnerOrManagerAsync(FormEntity form, long actorId, CancellationToken cancellationToken)
    {
        if (form.UserId == actorId) return true;
        if (form.WorkspaceId is null) return false;
        return await _workspaceRoles.IsOwnerOrAdminAsync(actorId, form.WorkspaceId.Value, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns true only when it assigned a new token, which tells the caller a save is needed. A
    /// non-blank token is kept as is.
    /// </summary>
    private async Task<bool> EnsurePublicTokenAsync(FormEntity form, CancellationToken cancellationToken)
    {
        if (!string.IsNullOrWhiteSpace(form.PublicToken)) return false;

        string token;
        // New tokens are drawn until the repository reports none of its stored forms uses the
        // candidate.
        do token = FormMapper.NewPublicToken();
        while (await _forms.ExistsByPublicTokenAsync(token, cancellationToken).ConfigureAwait(false));

        form.PublicToken = token;
        return true;
    }

    /// <summary>
    /// Every change written through this path refreshes UpdatedAt before the update.
    /// </summary>
    private Task SaveAsync(FormEntity form, CancellationToken cancellationToken)
    {
        form.UpdatedAt = DateTime.Now;
        return _forms.UpdateAsync(form, cancellationToken);
    }

    /// <summary>
    /// A null value means no change. Otherwise the value is applied only if it differs from the
    /// current one by ordinal, case-sensitive comparison, and the result reports whether it was
    /// applied.
    /// </summary>
    private static bool Set(string? value, string? current, Action<string?> apply)
    {
        if (value is null || string.Equals(value, current, StringComparison.Ordinal)) return false;
        apply(value);
        return true;
    }

    /// <summary>
    /// Same rule for flags: null leaves the current value alone, and an equal value is not
    /// reapplied.
    /// </summary>
    private static bool Set(bool? value, bool current, Action<bool> apply)
    {
        if (value is null || value.Value == current) return false;
        apply(value.Value);
        return true;
    }
}
