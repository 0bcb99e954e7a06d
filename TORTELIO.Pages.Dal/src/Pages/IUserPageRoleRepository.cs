using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TORTELIO.Pages.Dal.Entities;

namespace TORTELIO.Pages.Dal.Pages;

/// <summary>
/// Per-user page share grants, both direct and inherited from an ancestor's share.
/// </summary>
public interface IUserPageRoleRepository
{
    /// <summary>
    /// Null when the user has no grant on that page.
    /// </summary>
    Task<UserPageRoleEntity?> GetAsync (long userId, Guid pageId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Grants for all the given pages in one round trip.
    /// </summary>
    Task<IReadOnlyList<UserPageRoleEntity>> GetByPagesAsync (IReadOnlyCollection<Guid> pageIds, CancellationToken cancellationToken = default);

    /// <summary>
    /// Share-grant rows of pages shared with the user, optionally restricted to
    /// <paramref name="workspaceId"/> and filtered by <paramref name="query"/>.
    /// </summary>
    Task<IReadOnlyList<UserPageRoleEntity>> GetSharedForUserAsync (long userId, Guid? workspaceId, string? query, CancellationToken cancellationToken = default);
    /// <summary>
    /// Creates the grant or replaces the existing one for the same user and page.
    /// </summary>
    Task UpsertAsync (UserPageRoleEntity role, CancellationToken cancellationToken = default);

    /// <summary>Directly sets the role of an existing grant.</summary>
    Task<int> SetRoleAsync (long userId, Guid pageId, string role, CancellationToken cancellationToken = default);
    /// <summary>
    /// Removes only this page's grant; inherited grants on descendants need
    /// DeleteByInheritanceSourceAsync.
    /// </summary>
    Task DeleteAsync (long userId, Guid pageId, CancellationToken cancellationToken = default);

    /// <summary>Removes only the inherited descendant grants of the source page.</summary>
    Task DeleteByInheritanceSourceAsync (long userId, Guid sourcePageId, CancellationToken cancellationToken = default);
}
