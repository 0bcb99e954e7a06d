using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TORTELIO.Pages.Dal.Entities;

namespace TORTELIO.Pages.Dal.Forms;

/// <summary>
/// Per-user List of Forms links. Roots only — shortcut lists are flat per workspace.
/// Archive moves every shortcut to <c>archived_in_workspace_id</c> and clears
/// <c>workspace_id</c> + <c>sort_order</c>; unarchive restores both.
/// </summary>
public interface IUserFormShortcutRepository
{
    /// <summary>
    /// Shortcuts are flat roots per workspace; an archived shortcut has its workspace_id and
    /// sort_order cleared, so those values may be absent.
    /// </summary>
    Task<IReadOnlyList<UserFormShortcutEntity>> GetByUserAsync (long userId, CancellationToken cancellationToken = default);

    /// <summary>Idempotent. No-op when a live shortcut already exists.</summary>
    Task EnsureAsync (long userId, Guid formId, Guid workspaceId, DateTime createdAt, CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes one user's link only; other users keep their shortcuts to the same form.
    /// </summary>
    Task DeleteAsync (long userId, Guid formId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Drops every user's shortcut to the form.
    /// </summary>
    Task DeleteByFormAsync (Guid formId, CancellationToken cancellationToken = default);
}
