/*
 * Contract for user storage: single-user lookups by id, external id, email, username or either
 * one, existence checks, insert and update, role and workspace links, page favorites and paged
 * search. Each single-user lookup may return null, and InsertAsync hands back a long that the link
 * and favorite methods take as userId.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TORTELIO.Pages.Dal.Entities;

namespace TORTELIO.Pages.Dal.Users;

public interface IUserRepository
{
    Task<UserEntity?> GetByIdAsync (long id, CancellationToken cancellationToken = default);

    /// <summary>Non-deleted users from a set of unique ids (no duplicates).</summary>
    Task<IReadOnlyList<UserEntity>> GetByIdsAsync (IReadOnlyCollection<long> ids, CancellationToken cancellationToken = default);
    /// <summary>
    /// External ids are strings, separate from the numeric id that the other members take.
    /// </summary>
    Task<UserEntity?> GetByExternalUserIdAsync (string externalUserId, CancellationToken cancellationToken = default);

    /// <summary>Case-insensitive email lookup.</summary>
    Task<UserEntity?> GetByEmailIgnoreCaseAsync (string email, CancellationToken cancellationToken = default);
    
    Task<UserEntity?> GetByUsernameAsync (string username, CancellationToken cancellationToken = default);
    /// <summary>
    /// One input string is matched against either the username or the email.
    /// </summary>
    Task<UserEntity?> GetByUsernameOrEmailAsync (string usernameOrEmail, CancellationToken cancellationToken = default);
    /// <summary>
    /// This check and the email one below return only whether a match exists, without loading the
    /// entity.
    /// </summary>
    Task<bool> ExistsByUsernameAsync (string username, CancellationToken cancellationToken = default);
    Task<bool> ExistsByEmailAsync (string email, CancellationToken cancellationToken = default);
    Task<long> InsertAsync (UserEntity user, CancellationToken cancellationToken = default);
    Task UpdateAsync (UserEntity user, CancellationToken cancellationToken = default);
    /// <summary>
    /// Roles come back as names, while AddRoleAsync takes a numeric role id;
    /// IRoleRepository.GetByNameAsync is the lookup shown here that starts from a name.
    /// </summary>
    Task<IReadOnlyList<string>> GetRoleNamesAsync (long userId, CancellationToken cancellationToken = default);
    Task AddRoleAsync (long userId, long roleId, CancellationToken cancellationToken = default);

    Task AddWorkspaceAsync (long userId, Guid workspaceId, CancellationToken cancellationToken = default);

    /// <summary>Page ids of the user's favorites.</summary>
    Task<IReadOnlyList<Guid>> GetFavoritePageIdsAsync (long userId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes the same user and workspace pair as AddWorkspaceAsync.
    /// </summary>
    Task<bool> HasWorkspaceAsync (long userId, Guid workspaceId, CancellationToken cancellationToken = default);
    Task DeleteAsync (long userId, CancellationToken cancellationToken = default);

    /// <summary>Users matching the term, one result page at a time.</summary>
    Task<IReadOnlyList<UserEntity>> SearchAsync (string term, int page, int size, CancellationToken cancellationToken = default);

    /// <summary>Users matching the email.</summary>
    Task<IReadOnlyList<UserEntity>> SearchByEmailAsync (string term, int page, int size, CancellationToken cancellationToken = default);

    /// <summary>
    /// Favorites are keyed by the user and page id pair, so HasFavoriteAsync answers for exactly
    /// the pair that the add and remove methods below act on.
    /// </summary>
    Task<bool> HasFavoriteAsync (long userId, Guid pageId, CancellationToken cancellationToken = default);
    Task AddFavoriteAsync (long userId, Guid pageId, CancellationToken cancellationToken = default);
    Task RemoveFavoriteAsync (long userId, Guid pageId, CancellationToken cancellationToken = default);
}
