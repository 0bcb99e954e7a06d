/*
 * Turns user, workspace, role and page rows from the repositories into profile and workspace DTOs,
 * and applies profile edits, favorites, workspace joins and deletions. The public reads share
 * BuildWorkspacesAsync, which calls BuildMembersAsync and BuildPagesAsync once per workspace. Each
 * mutation first looks up its user or workspace and checks the caller's role or association. It
 * throws ApiOperationException with an HTTP-style status and error code when a check fails, before
 * anything is written. The two delete paths wrap their cascading deletes in a unit-of-work
 * transaction that is committed only after every step has returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using TORTELIO.Pages.Dal;
using TORTELIO.Pages.Dal.Entities;
using TORTELIO.Pages.Service.Exceptions;
using TORTELIO.Pages.Service.Impl.Common;
using TORTELIO.Pages.Service.Users;
using TORTELIO.Pages.Service.Users.Models;

namespace TORTELIO.Pages.Service.Impl.Users
{
    /// <summary>
    /// Production <see cref="IUserProfileService"/>: assembles the user / workspace DTOs from the data
    /// layer and implements the profile mutations and workspace management.
    /// </summary>
    public sealed class UserProfileService : IUserProfileService
    {
        /// <summary>
        /// Supplies all repositories and the unit of work; every member reaches data only through
        /// this bundle.
        /// </summary>
        private readonly UserProfileDependencies _deps;

        // Fallbacks applied when a user row carries no value (new / legacy accounts).
        private const string DefaultPlan = "FREE";
        private const string DefaultLang = "ru";

        public UserProfileService (UserProfileDependencies dependencies)
        {
            _deps = dependencies;
        }

        public async Task<UserDto> GetProfileAsync (long userId, CancellationToken cancellationToken = default)
        {
            // A null lookup becomes a 404 with code ERR12. Each method uses its own code for the
            // same condition, so clients can tell which call failed.
            var user = await _deps.UserRepository.GetByIdAsync (userId, cancellationToken).ConfigureAwait (false)
                ?? throw new ApiOperationException (404, "User not found", "ERR12");

            var favoritePageIds = await _deps.UserRepository.GetFavoritePageIdsAsync (userId, cancellationToken).ConfigureAwait (false);
            // The user's favorite page ids are read once, turned into strings, and handed to every
            // workspace through the delegate below.
            var favorites = favoritePageIds.Select (id => id.ToString ()).ToList ();

            // Every workspace in the profile carries the user's own favorites.
            var workspaces = await BuildWorkspacesAsync (userId, string.Empty,
                _ => Task.FromResult<IReadOnlyList<string>> (favorites), cancellationToken).ConfigureAwait (false);

            // Id is formatted with the invariant culture, so the numeric id never picks up
            // culture-specific formatting. Plan and Lang fall back to the class defaults when
            // null.
            return new UserDto {
                Name = user.Name,
                Email = user.Email,
                DarkMode = user.IsDarkMode,
                ProfilePicture = new ProfilePictureDto { Url = user.ProfilePictureUrl },
                Workspaces = workspaces,
                CreatedAt = JavaTime.ToIsoInstant (user.CreatedAt),
                Id = user.Id.ToString (System.Globalization.CultureInfo.InvariantCulture),
                ActiveWorkspaceId = user.ActiveWorkspaceId,
                Plan = user.Plan ?? DefaultPlan,
                Lang = user.Lang ?? DefaultLang,
                UserId = user.ExternalUserId,
            };
        }

        /// <summary>
        /// Returns the user as seen by viewerId. Outsiders still get the name, avatar, dates and
        /// preferences, but with a masked email and with the active workspace and external id left
        /// null.
        /// </summary>
        public async Task<UserGeneralDto> GetGeneralAsync (long userId, long viewerId, CancellationToken cancellationToken = default)
        {
            var user = await _deps.UserRepository.GetByIdAsync (userId, cancellationToken).ConfigureAwait (false)
                ?? throw new ApiOperationException (404, "User not found", "ERR07");

            // Full details are shown to the user themself and to anyone sharing a workspace with them.
            var canSeeDetails = userId == viewerId
                || (await _deps.WorkspaceRoleRepository.GetWorkspaceMateIdsAsync (viewerId, new long[] { userId }, cancellationToken).ConfigureAwait (false)).Count > 0;

            // Only the three guarded fields depend on canSeeDetails; everything else is shown
            // regardless of who is viewing.
            return new UserGeneralDto {
                Name = user.Name,
                Email = canSeeDetails ? user.Email : EmailMask.Mask (user.Email),
                AvatarUrl = user.ProfilePictureUrl,
                CreatedAt = JavaTime.ToIsoInstant (user.CreatedAt),
                Id = user.Id.ToString (System.Globalization.CultureInfo.InvariantCulture),
                ActiveWorkspaceId = canSeeDetails ? user.ActiveWorkspaceId : null,
                DarkMode = user.IsDarkMode,
                Plan = user.Plan ?? DefaultPlan,
                Lang = user.Lang ?? DefaultLang,
                UserId = canSeeDetails ? user.ExternalUserId : null,
            };
        }

        /// <summary>
        /// Unlike GetProfileAsync, favorites here come from each workspace's own favorites list.
        /// defaultRole is applied to members that have no role rows.
        /// </summary>
        public Task<IReadOnlyList<WorkspaceDto>> GetWorkspacesAsync (long userId, string defaultRole, CancellationToken cancellationToken = default)
        {
            return BuildWorkspacesAsync (userId, defaultRole,
                workspaceId => _deps.WorkspaceRepository.GetFavoritesAsync (workspaceId, cancellationToken), cancellationToken);
        }

        public async Task UpdateLanguageAsync (long userId, string lang, CancellationToken cancellationToken = default)
        {
            // Rejects null and "", so a blank language never reaches the repository. Length is not
            // checked here, unlike the lang branch of UpdateAsync.
            if (string.IsNullOrEmpty (lang))
                throw new ApiOperationException (400, "Language is required", "ERR100");

            var user = await _deps.UserRepository.GetByIdAsync (userId, cancellationToken).ConfigureAwait (false)
                ?? throw new ApiOperationException (404, "User not found", "ERR101");
            user.Lang = lang;
            await _deps.UserRepository.UpdateAsync (user, cancellationToken).ConfigureAwait (false);
        }

        /// <summary>
        /// Partial update from a JSON patch: each field changes only when its key is present.
        /// Everything is saved in one UpdateAsync at the end, so any exception thrown by a check
        /// leaves the stored row unchanged.
        /// </summary>
        public async Task UpdateAsync (long userId, JObject updates, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull (updates);
            var user = await _deps.UserRepository.GetByIdAsync (userId, cancellationToken).ConfigureAwait (false)
                ?? throw new ApiOperationException (404, "User not found", "ERR10");

            if (updates.ContainsKey ("isDarkMode"))
                user.IsDarkMode = updates ["isDarkMode"].Value<bool> ();
            if (updates.ContainsKey ("name"))
                user.Name = updates ["name"].Value<string> ();
            // The indexer yields null for a missing key, and a non-object value fails the pattern
            // too; in both cases the picture is left unchanged.
            if (updates ["profilePicture"] is JObject pictureObject && pictureObject.ContainsKey ("url"))
                user.ProfilePictureUrl = pictureObject ["url"].Value<string> ();
            if (updates.ContainsKey ("activeWorkspaceId")) {
                var workspaceToken = updates ["activeWorkspaceId"];
                // Only a JSON string is accepted. Surrounding whitespace is trimmed before
                // parsing, so " 1f2e... " still parses, while a number or null gives 400 ERR08.
                if (workspaceToken == null || workspaceToken.Type != JTokenType.String
                    || !Guid.TryParse (workspaceToken.Value<string> ()!.Trim (), out var workspaceId))
                    throw new ApiOperationException (400, "Invalid workspace ID format", "ERR08");
                // The parsed id must already be associated with the user, otherwise 403. A user
                // cannot point their active workspace at a foreign one.
                if (!await _deps.UserRepository.HasWorkspaceAsync (userId, workspaceId, cancellationToken).ConfigureAwait (false))
                    throw new ApiOperationException (403, "Access Denied", "ERR94");
                // Stored in Guid's default lowercase hyphenated form, whatever form or case the
                // client sent.
                user.ActiveWorkspaceId = workspaceId.ToString ();
            }
            // Non-string or missing lang is ignored rather than rejected.
            if (updates ["lang"] is { Type: JTokenType.String } langToken) {
                var lang = langToken.Value<string> ()!;
                // Accepts codes from 2 to 5 characters, e.g. "en" or "en-US". "e" or "english" is
                // dropped silently and the rest of the update still saves.
                if (lang.Length is >= 2 and <= 5)
                    user.Lang = lang;
            }
            await _deps.UserRepository.UpdateAsync (user, cancellationToken).ConfigureAwait (false);
        }

        public async Task<IReadOnlyList<string>> GetWorkspaceFavoritesAsync (long userId, Guid workspaceId, CancellationToken cancellationToken = default)
        {
            // Access is decided by the user-workspace association, not by a role row.
            if (!await _deps.UserRepository.HasWorkspaceAsync (userId, workspaceId, cancellationToken).ConfigureAwait (false))
                throw new ApiOperationException (403, "Permission denied", "ERR14");
            return await _deps.WorkspaceRepository.GetFavoritesAsync (workspaceId, cancellationToken).ConfigureAwait (false);
        }

        public async Task AddWorkspaceFavoriteAsync (long userId, Guid workspaceId, string pageId, CancellationToken cancellationToken = default)
        {
            // The lookup takes both ids, so a workspace that does not match this user gives the
            // same 404 as one that does not exist.
            var workspace = await _deps.WorkspaceRepository.GetByIdAndUserIdAsync (workspaceId, userId, cancellationToken).ConfigureAwait (false)
                ?? throw new ApiOperationException (404, "Workspace not found", "ERR16");
            // Compared ordinally, so "Page1" and "page1" count as different favorites. Adding an
            // existing id gives 400 ERR15, not a duplicate row.
            if ((await _deps.WorkspaceRepository.GetFavoritesAsync (workspace.Id, cancellationToken).ConfigureAwait (false)).Contains (pageId, StringComparer.Ordinal))
                throw new ApiOperationException (400, "Page already in favorites", "ERR15");
            await _deps.WorkspaceRepository.AddFavoriteAsync (workspace.Id, pageId, cancellationToken).ConfigureAwait (false);
        }

        public async Task JoinWorkspaceAsync (long userId, Guid workspaceId, CancellationToken cancellationToken = default)
        {
            // Checks run in this order: existence (ResourceNotFoundException), role (403),
            // existing association (400). Only then is the association row added.
            if (await _deps.WorkspaceRepository.GetByIdAsync (workspaceId, cancellationToken).ConfigureAwait (false) == null)
                throw new ResourceNotFoundException ("Workspace", "id", workspaceId);
            // Joining grants access: only someone already holding a role in the workspace (a `users_workspace_role`
            // row) may associate it with their own account. Otherwise the join would hand out read access to any
            // workspace by its id.
            if (await _deps.WorkspaceRoleRepository.GetAsync (userId, workspaceId, cancellationToken).ConfigureAwait (false) == null)
                throw new ApiOperationException (403, "Access Denied", "ERR403");
            // Prevents a second association row for the same user and workspace.
            if (await _deps.UserRepository.HasWorkspaceAsync (userId, workspaceId, cancellationToken).ConfigureAwait (false))
                throw new ApiOperationException (400, "Workspace already associated with the user", "ERR17");
            await _deps.UserRepository.AddWorkspaceAsync (userId, workspaceId, cancellationToken).ConfigureAwait (false);
        }

        /// <summary>
        /// Removes a whole workspace; only a role of exactly ROLE_OWNER or ROLE_ADMIN passes.
        /// </summary>
        public async Task DeleteWorkspaceAsync (long userId, Guid workspaceId, CancellationToken cancellationToken = default)
        {
            if (await _deps.WorkspaceRepository.GetByIdAsync (workspaceId, cancellationToken).ConfigureAwait (false) == null)
                throw new ApiOperationException (404, "Workspace not found", "ERR09");
            var role = await _deps.WorkspaceRoleRepository.GetAsync (userId, workspaceId, cancellationToken).ConfigureAwait (false);
            // With no role row, role?.Role is null, so both comparisons are true and the caller
            // gets 403.
            if (role?.Role != "ROLE_OWNER" && role?.Role != "ROLE_ADMIN")
                throw new ApiOperationException (403, "Access Denied", "ERR94");

            // CommitAsync is reached only if the cascade returns without throwing. Disposal of the
            // transaction runs on either path.
            await using var transaction = await _deps.UnitOfWork.BeginAsync (cancellationToken).ConfigureAwait (false);
            await _deps.WorkspaceRepository.DeleteCascadeAsync (workspaceId, cancellationToken).ConfigureAwait (false);
            await transaction.CommitAsync (cancellationToken).ConfigureAwait (false);
        }

        /// <summary>
        /// Deletes the user and every workspace they own. Workspaces they only belong to survive,
        /// minus this user's role rows.
        /// </summary>
        public async Task DeleteUserAsync (long userId, CancellationToken cancellationToken = default)
        {
            if (await _deps.UserRepository.GetByIdAsync (userId, cancellationToken).ConfigureAwait (false) == null)
                throw new ApiOperationException (404, "User not found", "ERR19");

            // Workspaces are read before the transaction opens, so the loop walks that snapshot.
            var workspaces = await _deps.WorkspaceRepository.GetByUserIdAsync (userId, cancellationToken).ConfigureAwait (false);
            await using var transaction = await _deps.UnitOfWork.BeginAsync (cancellationToken).ConfigureAwait (false);

            foreach (var workspace in workspaces) {
                var role = await _deps.WorkspaceRoleRepository.GetAsync (userId, workspace.Id, cancellationToken).ConfigureAwait (false);
                // Any other role (admin, member) or no role leaves the workspace in place.
                if (role?.Role == "ROLE_OWNER")
                    await _deps.WorkspaceRepository.DeleteCascadeAsync (workspace.Id, cancellationToken).ConfigureAwait (false);
            }

            // Role rows go before the user row, then everything commits together at the end.
            await _deps.WorkspaceRoleRepository.DeleteByUserIdAsync (userId, cancellationToken).ConfigureAwait (false);
            await _deps.UserRepository.DeleteAsync (userId, cancellationToken).ConfigureAwait (false);
            await transaction.CommitAsync (cancellationToken).ConfigureAwait (false);
        }

        /// <summary>
        /// favoritesOf lets each caller choose where favorites come from, per-user or
        /// per-workspace, while members, pages and ordering stay shared. Each workspace is
        /// processed one after another with several awaited queries each, so cost grows with the
        /// workspace count.
        /// </summary>
        private async Task<IReadOnlyList<WorkspaceDto>> BuildWorkspacesAsync (long userId, string defaultRole, Func<Guid, Task<IReadOnlyList<string>>> favoritesOf, CancellationToken cancellationToken)
        {
            var workspaces = await _deps.WorkspaceRepository.GetByUserIdAsync (userId, cancellationToken).ConfigureAwait (false);
            var result = new List<WorkspaceDto> (workspaces.Count);

            // Undated workspaces sort as DateTime.MinValue, so they come first; equal dates fall
            // back to Id, giving a stable order.
            foreach (var workspace in workspaces.OrderBy (w => w.CreatedAt ?? DateTime.MinValue).ThenBy (w => w.Id)) {
                // The owner's plan becomes the workspace plan, so every member sees the owner's
                // tier.
                var (members, ownerPlan) = await BuildMembersAsync (workspace.Id, defaultRole, cancellationToken).ConfigureAwait (false);
                var pages = await BuildPagesAsync (workspace.Id, cancellationToken).ConfigureAwait (false);
                var favorites = await favoritesOf (workspace.Id).ConfigureAwait (false);

                result.Add (new WorkspaceDto {
                    WorkspaceId = workspace.Id.ToString (),
                    WorkspaceName = workspace.Name,
                    WorkspaceIcon = workspace.Icon,
                    Members = members,
                    Pages = pages,
                    CreatedAt = workspace.CreatedAt,
                    Favorites = favorites,
                    AvatarUrl = workspace.AvatarUrl,
                    Plan = ownerPlan,
                    IsPublic = workspace.IsPublic,
                });
            }
            return result;
        }

        /// <summary>
        /// Members come from the member id list; role rows for users not in that list are ignored.
        /// </summary>
        private async Task<(IReadOnlyList<WorkspaceMemberDto> Members, string OwnerPlan)> BuildMembersAsync (Guid workspaceId, string defaultRole, CancellationToken cancellationToken)
        {
            var memberIds = await _deps.WorkspaceRepository.GetMemberIdsAsync (workspaceId, cancellationToken).ConfigureAwait (false);
            var roles = await _deps.WorkspaceRoleRepository.GetByWorkspaceAsync (workspaceId, cancellationToken).ConfigureAwait (false);

            var members = memberIds.Select (id => {
                // A member holding several role rows gets them joined in row order, e.g.
                // "ROLE_OWNER, ROLE_ADMIN".
                var userRoles = roles.Where (r => r.UserId == id).Select (r => r.Role).ToList ();
                return new WorkspaceMemberDto {
                    Id = id.ToString (System.Globalization.CultureInfo.InvariantCulture),
                    // A member without role rows falls back to the caller's default role.
                    Role = userRoles.Count > 0 ? string.Join (", ", userRoles) : defaultRole,
                };
            }).ToList ();

            var ownerId = memberIds.FirstOrDefault (id => roles.Any (r => r.UserId == id && r.Role == "ROLE_OWNER"));
            // No owner, or an owner whose user row is missing or has a null plan, yields
            // DefaultPlan.
            var owner = ownerId == 0 ? null : await _deps.UserRepository.GetByIdAsync (ownerId, cancellationToken).ConfigureAwait (false);
            return (members, owner?.Plan ?? DefaultPlan);
        }

        /// <summary>
        /// Favorites for all pages in the workspace are fetched in one query keyed by page id, not
        /// once per page.
        /// </summary>
        private async Task<IReadOnlyList<WorkspacePageDto>> BuildPagesAsync (Guid workspaceId, CancellationToken cancellationToken)
        {
            var pages = await _deps.PageRepository.GetByWorkspaceIdLightAsync (workspaceId, cancellationToken).ConfigureAwait (false);
            var favorites = await _deps.PageRepository.GetPageFavoritesAsync (pages.Select (p => p.Id).ToList (), cancellationToken).ConfigureAwait (false);

            // A page absent from the favorites map gets an empty array rather than null.
            return pages.Select (page => new WorkspacePageDto {
                Id = page.Id.ToString (),
                Reference = page.Reference,
                Path = page.Path,
                Icon = page.Icon,
                Title = page.Title,
                CreatedAt = page.CreatedAt,
                Favorite = favorites.TryGetValue (page.Id, out var f) ? f : Array.Empty<string> (),
                UpdatedAt = page.UpdatedAt,
                Order = page.Order,
                ParentId = page.ParentPageId,
                IsPublic = page.IsPublic,
                IncludeChildren = page.HasChildren,
            }).ToList ();
        }
    }
}
