/*
 * Decides what access level (VIEW, EDIT, FULL or none) a user has to a form. It tries the sources
 * of access in a fixed order: anonymous access to a public form, authorship, the workspace owner
 * role, a stored per-form role, the workspace participant role, and finally public access. The
 * Guid entry points load the form from the repository and pass it to the entity overload. The Can*
 * checks go through HasAsync, which compares the resolved level with the level required using
 * Allows.
 */
using TORTELIO.Pages.Dal.Entities;
using TORTELIO.Pages.Dal.Enums;
using TORTELIO.Pages.Dal.Forms;
using TORTELIO.Pages.Dal.Users;
using TORTELIO.Pages.Service.Forms;
using TORTELIO.Pages.Service.Workspaces;

namespace TORTELIO.Pages.Service.Impl.Forms;

public sealed class FormAccessService : IFormAccessService
{
    readonly IFormRepository _forms;
    readonly IUserRepository _users;
    readonly IUserFormRoleRepository _formRoles;
    readonly IWorkspaceRoleService _workspaceRoles;

    public FormAccessService(IFormRepository forms, IUserRepository users,
        IUserFormRoleRepository formRoles, IWorkspaceRoleService workspaceRoles)
    {
        _forms = forms;
        _users = users;
        _formRoles = formRoles;
        _workspaceRoles = workspaceRoles;
    }

    /// <summary>
    /// The order of checks decides conflicts. A stored form role cannot lower the FULL access of
    /// the author or a workspace owner, but it does override participant EDIT, so a participant
    /// whose stored role is "VIEW" gets VIEW. A null form gives null.
    /// </summary>
    public async Task<FormAccess?> GetEffectiveAccessAsync(FormEntity? form, long? userId, bool includePublicFallback = true, CancellationToken cancellationToken = default)
    {
        if (form == null)
            return null;

        // A null IsPublic counts as not public.
        var isPublic = form.IsPublic.GetValueOrDefault();
        // An anonymous caller on a public form gets VIEW without any lookup, but only when public
        // fallback is enabled.
        if (includePublicFallback && isPublic && userId is null)
            return FormAccess.VIEW;

        var user = userId is null ? null : await _users.GetByIdAsync(userId.Value, cancellationToken).ConfigureAwait(false);
        // A userId with no matching user is denied on private forms. On public forms it continues,
        // and the author check below compares the raw userId rather than the loaded user.
        if (user == null && !isPublic)
            return null;

        if (userId is not null && form.UserId == userId.Value)
            return FormAccess.FULL;

        string? workspaceRole = null;
        // The workspace role is looked up only for a user that resolved and a form that belongs to
        // a workspace.
        if (user is not null && form.WorkspaceId is not null)
        {
            workspaceRole = await _workspaceRoles.GetRoleAsync(user.Id, form.WorkspaceId.Value, cancellationToken).ConfigureAwait(false);
            if (workspaceRole == "ROLE_OWNER")
                return FormAccess.FULL;
        }

        // The stored role string must match an enum name exactly, because case is not ignored. A
        // value that does not parse falls through to the participant and public checks.
        if (userId is not null && await _formRoles.GetAsync(userId.Value, form.Id, cancellationToken).ConfigureAwait(false) is { } role &&
            Enum.TryParse<FormAccess>(role.Role, false, out var roleAccess))
        {
            return roleAccess;
        }

        if (workspaceRole == "ROLE_PARTICIPANT")
            return FormAccess.EDIT;

        // Public fallback is the last resort, so an authenticated user with no role on a public
        // form still gets VIEW.
        return includePublicFallback && isPublic ? FormAccess.VIEW : null;
    }

    public async Task<FormAccess?> GetEffectiveAccessAsync(Guid formId, long? userId, CancellationToken cancellationToken = default)
        => await GetEffectiveAccessAsync(await _forms.GetByIdAsync(formId, cancellationToken).ConfigureAwait(false), userId, true, cancellationToken).ConfigureAwait(false);

    public Task<bool> CanViewAsync(Guid formId, long? userId, CancellationToken cancellationToken = default)
        => HasAsync(formId, userId, FormAccess.VIEW, true, cancellationToken);

    /// <summary>
    /// Public fallback is disabled here, so a form being public does not by itself let anyone read
    /// its answers.
    /// </summary>
    public Task<bool> CanReadAnswersAsync(Guid formId, long? userId, CancellationToken cancellationToken = default)
        => HasAsync(formId, userId, FormAccess.VIEW, false, cancellationToken);

    public Task<bool> CanEditAsync(Guid formId, long? userId, CancellationToken cancellationToken = default)
        => HasAsync(formId, userId, FormAccess.EDIT, true, cancellationToken);

    public Task<bool> CanManageAsync(Guid formId, long? userId, CancellationToken cancellationToken = default)
        => HasAsync(formId, userId, FormAccess.FULL, true, cancellationToken);

    /// <summary>
    /// Levels nest as FULL ⊃ EDIT ⊃ VIEW. For example, have EDIT and need FULL gives false, while
    /// have EDIT and need VIEW gives true. Null or any other value gives false.
    /// </summary>
    public static bool Allows(FormAccess? have, FormAccess need) => have switch
    {
        FormAccess.FULL => true,
        FormAccess.EDIT => need is FormAccess.VIEW or FormAccess.EDIT,
        FormAccess.VIEW => need == FormAccess.VIEW,
        _ => false
    };

    /// <summary>
    /// A form id that is not found yields a null form, then null access, and therefore false.
    /// </summary>
    async Task<bool> HasAsync(Guid formId, long? userId, FormAccess need, bool includePublic, CancellationToken cancellationToken)
    {
        var form = await _forms.GetByIdAsync(formId, cancellationToken).ConfigureAwait(false);
        return Allows(await GetEffectiveAccessAsync(form, userId, includePublic, cancellationToken).ConfigureAwait(false), need);
    }
}
