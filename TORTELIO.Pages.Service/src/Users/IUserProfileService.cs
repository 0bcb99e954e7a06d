/*
 * Declares reads and writes of a user's profile and workspaces, keyed by userId. The profile is
 * read as a UserDto or a UserGeneralDto, and updated either with a language string or with
 * free-form JObject changes. The workspace calls list, join, delete and handle favorites per
 * workspace, and DeleteUserAsync takes the userId alone.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using TORTELIO.Pages.Service.Users.Models;

namespace TORTELIO.Pages.Service.Users
{
    public interface IUserProfileService
    {
        Task<UserDto> GetProfileAsync(long userId, CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// viewerId is a second user id passed alongside userId.
        /// </summary>
        Task<UserGeneralDto> GetGeneralAsync(
            long userId,
            long viewerId,
            CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// defaultRole is supplied by the caller as a string.
        /// </summary>
        Task<IReadOnlyList<WorkspaceDto>> GetWorkspacesAsync(
            long userId,
            string defaultRole,
            CancellationToken cancellationToken = default(CancellationToken));

        Task UpdateLanguageAsync(
            long userId,
            string lang,
            CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// updates is an untyped JObject, so the set of accepted fields is not fixed by this
        /// signature.
        /// </summary>
        Task UpdateAsync(
            long userId,
            JObject updates,
            CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Returns page ids as strings, and AddWorkspaceFavoriteAsync also takes pageId as a
        /// string, unlike IPageFavoriteService, which uses Guid.
        /// </summary>
        Task<IReadOnlyList<string>> GetWorkspaceFavoritesAsync(
            long userId,
            Guid workspaceId,
            CancellationToken cancellationToken = default(CancellationToken));

        Task AddWorkspaceFavoriteAsync(
            long userId,
            Guid workspaceId,
            string pageId,
            CancellationToken cancellationToken = default(CancellationToken));

        Task JoinWorkspaceAsync(
            long userId,
            Guid workspaceId,
            CancellationToken cancellationToken = default(CancellationToken));

        Task DeleteWorkspaceAsync(
            long userId,
            Guid workspaceId,
            CancellationToken cancellationToken = default(CancellationToken));

        Task DeleteUserAsync(long userId, CancellationToken cancellationToken = default(CancellationToken));
    }
}
