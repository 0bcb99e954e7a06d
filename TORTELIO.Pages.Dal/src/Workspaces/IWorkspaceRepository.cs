/*
 * Contract for workspace storage: fetching by id, alone or together with a user id, inserting with
 * a Guid id returned, reading member ids and favorites, adding a favorite, and deleting with
 * cascade.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TORTELIO.Pages.Dal.Entities;

namespace TORTELIO.Pages.Dal.Workspaces;

public interface IWorkspaceRepository
{
    Task<WorkspaceEntity?> GetByIdAsync (Guid id, CancellationToken cancellationToken = default);
    Task<Guid> InsertAsync (WorkspaceEntity workspace, CancellationToken cancellationToken = default);

    /// <summary>Workspaces the user belongs to.</summary>
    Task<IReadOnlyList<WorkspaceEntity>> GetByUserIdAsync (long userId, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// The same Guid lookup as GetByIdAsync, with the user id as a second key.
    /// </summary>
    Task<WorkspaceEntity?> GetByIdAndUserIdAsync (Guid id, long userId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<long>> GetMemberIdsAsync (Guid id, CancellationToken cancellationToken = default);
    /// <summary>
    /// Favorites here are page ids held as strings, unlike the Guid page ids used by the user
    /// favorites.
    /// </summary>
    Task<IReadOnlyList<string>> GetFavoritesAsync (Guid id, CancellationToken cancellationToken = default);
    Task AddFavoriteAsync (Guid id, string pageId, CancellationToken cancellationToken = default);
    Task DeleteCascadeAsync (Guid id, CancellationToken cancellationToken = default);
}
