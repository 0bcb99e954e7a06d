using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TORTELIO.Pages.Dal.Entities;

namespace TORTELIO.Pages.Dal.Pages;

/// <summary>
/// Per-user page links in the sidebar, as roots plus nested items under a parent page.
/// </summary>
public interface IUserPageShortcutRepository
{
    /// <summary>Root shortcuts of one workspace (or all when null) in sort order.</summary>
    Task<IReadOnlyList<UserPageShortcutEntity>> GetRootsAsync (long userId, Guid? workspaceId, CancellationToken cancellationToken = default);
    /// <summary>
    /// The user's shortcuts beneath one parent page in that workspace.
    /// </summary>
    Task<IReadOnlyList<UserPageShortcutEntity>> GetUnderAsync (long userId, Guid workspaceId, Guid parentPageId, CancellationToken cancellationToken = default);

    /// <summary>Idempotent creation that keeps the current user's chosen order.</summary>
    Task EnsureAsync (long userId, Guid pageId, Guid workspaceId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Removes the user's own link only; the page is untouched.
    /// </summary>
    Task DeleteAsync (long userId, Guid pageId, CancellationToken cancellationToken = default);
}
