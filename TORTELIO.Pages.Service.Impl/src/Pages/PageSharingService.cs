/*
 * Manages per-user access to pages. It searches users to share with, grants, changes and revokes
 * roles, lists members with direct or inherited roles, lets a user leave a shared page, and lists
 * pages shared with a user. Write paths run guards first (manage right, page exists, not
 * effectively archived, target is not the workspace's primary owner), then change role rows and
 * shortcuts inside one unit-of-work transaction. The commit is reached only after every step
 * succeeds. Inherited access is resolved from ancestor rows, then the workspace role, then the
 * public flag. Revoking access that would otherwise come back stores a "NONE" row on the page
 * instead of deleting it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TORTELIO.Pages.Dal.Entities;
using TORTELIO.Pages.Dal.Enums;
using TORTELIO.Pages.Dal.Pages;
using TORTELIO.Pages.Dal.Users;
using TORTELIO.Pages.Service.Exceptions;
using TORTELIO.Pages.Service.Impl.Common;
using TORTELIO.Pages.Service.Pages;
using TORTELIO.Pages.Service.Pages.Models;
using TORTELIO.Pages.Service.Workspaces;

namespace TORTELIO.Pages.Service.Impl.Pages
{
    public sealed class PageSharingService : IPageSharingService
    {
        /// <summary>
        /// Caps the page size for SearchUsersAsync and ListSharedPagesAsync: a limit of 200 becomes
        /// 50, and a limit of 0 or less becomes 1.
        /// </summary>
        private const int MaxSearchPageSize = 50;

        /// <summary>
        /// Role string stored on a row to mark an explicit denial; listings and inheritance checks
        /// treat it as no access rather than as a role.
        /// </summary>
        private const string None = "NONE";

        private readonly PageSharingDependencies _deps;

        public PageSharingService(PageSharingDependencies dependencies)
        {
            _deps = dependencies;
        }

        public async Task<IReadOnlyList<ShareSearchUserDto>> SearchUsersAsync(Guid pageId, string query, int offset, int limit,
            long actorId, CancellationToken cancellationToken = default)
        {
            // Runs before the query is looked at, so an unauthorized caller gets 403 even for an
            // empty query.
            await AssertCanManageAsync(pageId, actorId, cancellationToken).ConfigureAwait(false);

            // A null or whitespace-only query returns an empty list without any user lookup.
            var term = query?.Trim() ?? string.Empty;
            if (term.Length == 0)
            {
                return Array.Empty<ShareSearchUserDto>();
            }

            // Negative offsets clamp to 0; the value is passed to the repositories as a page index
            // alongside size.
            var page = Math.Max(0, offset);
            var size = Math.Min(MaxSearchPageSize, Math.Max(1, limit));

            // Maps each user to their direct role on this page; if several rows come back for one
            // user, the last one in returned order wins.
            var directRoles = (await _deps.Roles.GetByPagesAsync(new[] { pageId }, cancellationToken).ConfigureAwait(false))
                .GroupBy(r => r.UserId).ToDictionary(g => g.Key, g => g.Last().Role);
            // The page is not checked for existence here; a missing page just yields no owner from
            // OwnerIdAsync, which accepts null.
            var page0 = await _deps.Pages.GetByIdAsync(pageId, cancellationToken).ConfigureAwait(false);
            var ownerId = await OwnerIdAsync(page0, cancellationToken).ConfigureAwait(false);
            // The workspace's primary owner always shows as OWNER, replacing any stored row for
            // that user.
            if (ownerId != null) directRoles[ownerId.Value] = "OWNER";

            IReadOnlyList<UserEntity> users;
            // A query containing '@' is treated as an email. An exact case-insensitive match
            // returns only that user and ignores paging; otherwise a paged partial email search
            // runs.
            if (term.Contains('@', StringComparison.Ordinal))
            {
                var exact = await _deps.Users.GetByEmailIgnoreCaseAsync(term, cancellationToken).ConfigureAwait(false);
                users = exact != null
                    ? new[] { exact }
                    : await _deps.Users.SearchByEmailAsync(term, page, size, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                users = await _deps.Users.SearchAsync(term, page, size, cancellationToken).ConfigureAwait(false);
            }

            // Collects which of the found users share a workspace with the actor; only those get
            // their full email shown.
            var mates = (await _deps.WorkspaceRoleRepository
                .GetWorkspaceMateIdsAsync(actorId, users.Select(u => u.Id).ToList(), cancellationToken).ConfigureAwait(false)).ToHashSet();

            // The actor is dropped after paging, so a result can hold one fewer than size. The
            // email is unmasked for workspace mates or when the query equals the address exactly.
            // Users with no row get "NONE".
            return users
                .Where(u => u.Id != actorId)
                .Select(u => new ShareSearchUserDto
                {
                    UserId = u.Id,
                    FullName = u.Name,
                    Email = mates.Contains(u.Id) || string.Equals(u.Email, term, StringComparison.OrdinalIgnoreCase)
                        ? u.Email
                        : EmailMask.Mask(u.Email),
                    AvatarUrl = u.ProfilePictureUrl,
                    CurrentRole = directRoles.TryGetValue(u.Id, out var role) ? role : None
                })
                .ToList();
        }

        public async Task<string> GrantRoleAsync(Guid pageId, GrantRoleRequest request, long actorId, CancellationToken cancellationToken = default)
        {
            await AssertCanManageAsync(pageId, actorId, cancellationToken).ConfigureAwait(false);

            // A null request, or a missing userId or role, is a 400 before any lookup.
            if (request?.UserId == null || request.Role == null)
            {
                throw new ApiOperationException(400, "Missing userId/role", "ERR_BODY");
            }

            var role = ParseRole(request.Role);
            // Unlike UpdateRoleAsync and RevokeRoleAsync, a missing page or user surfaces here as
            // a 404 ApiOperationException.
            var page = await _deps.Pages.GetByIdAsync(pageId, cancellationToken).ConfigureAwait(false)
                       ?? throw new ApiOperationException(404, "Page not found", "ERR_PAGE");
            await AssertNotArchivedAsync(page, cancellationToken).ConfigureAwait(false);
            // The owner check comes before the user lookup, so targeting the owner fails with
            // ERR_OWNER regardless of the user record.
            await AssertNotOwnerAsync(page, request.UserId.Value, "Owner cannot be granted a role", cancellationToken).ConfigureAwait(false);
            var user = await _deps.Users.GetByIdAsync(request.UserId.Value, cancellationToken).ConfigureAwait(false)
                       ?? throw new ApiOperationException(404, "User not found", "ERR_USER");

            // The transaction is disposed on exit; CommitAsync is reached only if SetRoleAsync
            // completes without throwing.
            await using var transaction = await _deps.UnitOfWork.BeginAsync(cancellationToken).ConfigureAwait(false);
            await SetRoleAsync(page, user.Id, role, cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            // Uses the enum name, e.g. "Granted EDIT".
            return "Granted " + role;
        }

        public async Task<string> UpdateRoleAsync(Guid pageId, long userId, UpdateRoleRequest request, long actorId,
            CancellationToken cancellationToken = default)
        {
            await AssertCanManageAsync(pageId, actorId, cancellationToken).ConfigureAwait(false);
            // A null request and a null role both give the same 400.
            if (request?.Role == null)
            {
                throw new ApiOperationException(400, "Missing role", "ERR_BODY");
            }

            var newRole = ParseRole(request.Role);
            var page = await _deps.Pages.GetByIdAsync(pageId, cancellationToken).ConfigureAwait(false)
                       ?? throw new InvalidOperationException("Page not found");
            await AssertNotArchivedAsync(page, cancellationToken).ConfigureAwait(false);
            if (await _deps.Users.GetByIdAsync(userId, cancellationToken).ConfigureAwait(false) == null)
            {
                throw new InvalidOperationException("User not found");
            }

            await AssertNotOwnerAsync(page, userId, "Cannot change role of owner", cancellationToken).ConfigureAwait(false);

            await using var transaction = await _deps.UnitOfWork.BeginAsync(cancellationToken).ConfigureAwait(false);
            // oldRole is null when the user had no direct row; e.g. a row going from VIEW to EDIT
            // returns "Role changed: VIEW -> EDIT".
            var oldRole = await SetRoleAsync(page, userId, newRole, cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return oldRole == null
                ? "Role set: " + newRole + " (created direct rule)"
                : "Role changed: " + oldRole + " -> " + newRole;
        }

        public async Task<string> RevokeRoleAsync(Guid pageId, long userId, long actorId, CancellationToken cancellationToken = default)
        {
            await AssertCanManageAsync(pageId, actorId, cancellationToken).ConfigureAwait(false);
            var page = await _deps.Pages.GetByIdAsync(pageId, cancellationToken).ConfigureAwait(false)
                       ?? throw new InvalidOperationException("Page not found");
            await AssertNotArchivedAsync(page, cancellationToken).ConfigureAwait(false);
            if (await _deps.Users.GetByIdAsync(userId, cancellationToken).ConfigureAwait(false) == null)
            {
                throw new InvalidOperationException("User not found");
            }
            await AssertNotOwnerAsync(page, userId, "Cannot revoke owner", cancellationToken).ConfigureAwait(false);

            await using var transaction = await _deps.UnitOfWork.BeginAsync(cancellationToken).ConfigureAwait(false);
            // The direct-row check happens inside the transaction. A user with a row on this page
            // takes the direct path; everyone else can only be holding inherited or computed
            // access.
            if (await _deps.Roles.GetAsync(userId, pageId, cancellationToken).ConfigureAwait(false) != null)
            {
                var direct = await RevokeDirectRoleAsync(page, userId, cancellationToken).ConfigureAwait(false);
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return direct;
            }

            // Without a direct row, access is computed from the page's access facts. Null or NONE
            // means there is nothing to take away, hence 404.
            var effective = PageAccessService.Live(await _deps.Pages
                .GetAccessFactsAsync(pageId, userId, cancellationToken).ConfigureAwait(false));
            if (effective == null || effective == PageAccess.NONE)
            {
                throw new ApiOperationException(404, "No access to revoke", "ERR_NO_ACCESS");
            }
            // Writes a NONE row on this page, clears rows for this user tagged with this page as
            // their inheritance source, and removes the shortcut, all in the one transaction.
            await DenyAsync(pageId, userId, cancellationToken).ConfigureAwait(false);
            await _deps.Roles.DeleteByInheritanceSourceAsync(userId, pageId, cancellationToken).ConfigureAwait(false);
            await _deps.Shortcuts.DeleteAsync(userId, pageId, cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return "Revoked inherited access via NONE";
        }

        public async Task<IReadOnlyList<object>> ListMembersAsync(Guid pageId, long actorId, CancellationToken cancellationToken = default)
        {
            // Viewing the page is enough to list members; managing is not required.
            if (!await _deps.Access.CanViewAsync(pageId, actorId, cancellationToken).ConfigureAwait(false))
            {
                throw new ApiOperationException(403, "Access denied", "ERR403");
            }
            var page = await _deps.Pages.GetByIdAsync(pageId, cancellationToken).ConfigureAwait(false)
                       ?? throw new InvalidOperationException("Page not found");

            // Self + ancestry chain.
            var chain = new List<Guid> { pageId };
            var ancestors = await _deps.Pages.GetAncestorsLightAsync(pageId, cancellationToken).ConfigureAwait(false);
            chain.AddRange(ancestors.Select(a => a.Id));

            // Rows for the page and all its ancestors are fetched in one call and then scanned per
            // chain entry.
            var roles = await _deps.Roles.GetByPagesAsync(chain, cancellationToken).ConfigureAwait(false);
            var effective = new Dictionary<long, (string Role, Guid Source)>();
            foreach (var id in chain)
            {
                foreach (var r in roles.Where(r => r.PageId == id))
                {
                    // The first chain entry holding a row for a user decides their role, so a row
                    // on the page itself beats any ancestor row. A NONE row here therefore hides
                    // the user even if an ancestor grants access.
                    if (!effective.ContainsKey(r.UserId))
                    {
                        // Source is the row's recorded inheritance source if set, else the page it
                        // was found on. E.g. EDIT on the parent and no row on this page gives
                        // (EDIT, parentId).
                        effective[r.UserId] = (r.Role, r.InheritanceSourcePageId ?? id);
                    }
                }
            }

            var ownerId = await OwnerIdAsync(page, cancellationToken).ConfigureAwait(false);
            var ids = effective.Keys.ToList();
            // The owner may already be among the role holders; Distinct keeps the lookup from
            // asking for the same id twice.
            if (ownerId != null) ids.Add(ownerId.Value);
            var users = (await _deps.Users.GetByIdsAsync(ids.Distinct().ToList(), cancellationToken).ConfigureAwait(false))
                .ToDictionary(u => u.Id);

            var rows = new List<(int Power, string Name, object Dto)>();
            // The owner row is added only when the owner's user record is found.
            if (ownerId != null && users.TryGetValue(ownerId.Value, out var owner))
            {
                rows.Add((Power("OWNER"), owner.Name, new PageOwnerMemberDto
                {
                    UserId = owner.Id,
                    Email = owner.Email,
                    Name = owner.Name,
                    AvatarUrl = owner.ProfilePictureUrl,
                    Role = "OWNER"
                }));
            }
            foreach (var (userId, e) in effective)
            {
                // Skips denied users, the owner (already listed), and ids with no user record.
                if (e.Role == None || userId == ownerId || !users.TryGetValue(userId, out var user)) continue;
                // A row on this page counts as inherited too when its recorded source points to
                // another page.
                var inherited = e.Source != pageId;
                rows.Add((Power(e.Role), user.Name, new PageAccessMemberDto
                {
                    UserId = user.Id,
                    Email = user.Email,
                    Name = user.Name,
                    AvatarUrl = user.ProfilePictureUrl,
                    Role = e.Role,
                    EffectiveRole = e.Role,
                    DirectRole = inherited ? null : e.Role,
                    InheritedRole = inherited ? e.Role : null,
                    IsInherited = inherited,
                    InheritedFromPageId = inherited ? e.Source : null
                }));
            }
            // Orders OWNER (4), FULL (3), EDIT (2), VIEW (1), then by name case-insensitively,
            // with null names sorting as empty.
            return rows.OrderByDescending(m => m.Power).ThenBy(m => m.Name ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .Select(m => m.Dto).ToList();
        }

        /// <summary>
        /// No permission check: the actor only removes their own access.
        /// </summary>
        public async Task LeaveSharedPageAsync(Guid pageId, long actorId, CancellationToken cancellationToken = default)
        {
            var page = await _deps.Pages.GetByIdAsync(pageId, cancellationToken).ConfigureAwait(false)
                       ?? throw new InvalidOperationException("Page not found");
            await AssertNotArchivedAsync(page, cancellationToken).ConfigureAwait(false);

            await using var transaction = await _deps.UnitOfWork.BeginAsync(cancellationToken).ConfigureAwait(false);
            // The direct row and shortcut go first. InheritedAccessAsync reads only ancestor rows,
            // the workspace role and the public flag, so the deletion does not change its answer.
            await _deps.Roles.DeleteAsync(actorId, pageId, cancellationToken).ConfigureAwait(false);
            await _deps.Shortcuts.DeleteAsync(actorId, pageId, cancellationToken).ConfigureAwait(false);

            var inherited = (await InheritedAccessAsync(page, actorId, cancellationToken).ConfigureAwait(false)).Role;
            // If the actor would still reach the page through an ancestor, the workspace or the
            // public flag, a NONE row is written so leaving actually sticks. E.g. a workspace
            // participant inherits EDIT and gets a NONE row.
            if (inherited != null && inherited != None)
            {
                await DenyAsync(pageId, actorId, cancellationToken).ConfigureAwait(false);
            }
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }

        public async Task<IReadOnlyList<PageTreeItemDto>> ListSharedPagesAsync(long userId, Guid? workspaceId, string query,
            int offset, int limit, bool includeArchived, CancellationToken cancellationToken = default)
        {
            var page = Math.Max(0, offset);
            var size = Math.Min(MaxSearchPageSize, Math.Max(1, limit));
            // Rows holding no role or NONE are dropped before any page is loaded.
            var roles = (await _deps.Roles.GetSharedForUserAsync(userId, workspaceId, query?.Trim() ?? string.Empty, cancellationToken).ConfigureAwait(false))
                .Where(r => r.Role != null && r.Role != None).ToList();
            // Skips the page query when no roles remain.
            var pages = roles.Count == 0
                ? new Dictionary<Guid, PageEntity>()
                : (await _deps.Pages.GetByIdsLightAsync(roles.Select(r => r.PageId).Distinct().ToList(), cancellationToken).ConfigureAwait(false))
                    .ToDictionary(p => p.Id);

            var result = new List<PageTreeItemDto>();
            // Each row is checked for view rights and archived state one call at a time, before
            // paging. Paging therefore counts only pages that pass these checks.
            foreach (var role in roles)
            {
                if (!pages.TryGetValue(role.PageId, out var entity)
                    || !await _deps.Access.CanViewAsync(entity.Id, userId, cancellationToken).ConfigureAwait(false))
                {
                    continue;
                }
                var archived = await _deps.Access.IsArchivedEffectiveAsync(entity.Id, cancellationToken).ConfigureAwait(false);
                if (!includeArchived && archived)
                {
                    continue;
                }
                // ArchivedInherited is set when the page counts as archived without its own
                // ArchivedAt timestamp.
                var explicitlyArchived = entity.ArchivedAt.HasValue;
                result.Add(new PageTreeItemDto
                {
                    PageId = entity.Id,
                    Title = entity.Title,
                    Icon = entity.Icon,
                    WorkspaceId = entity.WorkspaceId,
                    ParentId = entity.ParentPageId,
                    IsPublic = entity.IsPublic,
                    HasChildren = entity.HasChildren,
                    ShortUrl = entity.ShortUrl,
                    Reference = entity.Reference,
                    UpdatedAt = entity.UpdatedAt,
                    Archived = archived,
                    ArchivedExplicit = explicitlyArchived,
                    ArchivedInherited = archived && !explicitlyArchived,
                    ArchivedAt = entity.ArchivedAt,
                    Role = role.Role
                });
            }

            // Paging is done in memory after filtering. E.g. 25 results, offset 2 and limit 10
            // give start 20 and return 5 items; offset 3 gives an empty list.
            var start = page * size;
            if (start >= result.Count)
            {
                return Array.Empty<PageTreeItemDto>();
            }
            return result.GetRange(start, Math.Min(size, result.Count - start));
        }

        /// <summary>
        /// Writes a direct role for the user and returns the previous direct role string, or null
        /// if there was none.
        /// </summary>
        private async Task<string> SetRoleAsync(PageEntity page, long userId, PageAccess role, CancellationToken cancellationToken)
        {
            var existing = await _deps.Roles.GetAsync(userId, page.Id, cancellationToken).ConfigureAwait(false);
            var entity = new UserPageRoleEntity { UserId = userId, PageId = page.Id, Role = role.ToString() };
            if (existing == null)
            {
                // Only a new row records where the access came from: an ancestor id, or null when
                // it came from the workspace or public flag. The entity built for an existing row
                // leaves this property unset.
                entity.InheritanceSourcePageId = (await InheritedAccessAsync(page, userId, cancellationToken).ConfigureAwait(false)).Source;
            }
            await _deps.Roles.UpsertAsync(entity, cancellationToken).ConfigureAwait(false);
            // Runs after the upsert, removing this user's rows tagged with this page as their
            // inheritance source.
            await _deps.Roles.DeleteByInheritanceSourceAsync(userId, page.Id, cancellationToken).ConfigureAwait(false);
            // A NONE role removes the shortcut. Any other role ensures one, but only for pages
            // that belong to a workspace.
            if (role == PageAccess.NONE)
            {
                await _deps.Shortcuts.DeleteAsync(userId, page.Id, cancellationToken).ConfigureAwait(false);
            }
            else if (page.WorkspaceId.HasValue)
            {
                await _deps.Shortcuts.EnsureAsync(userId, page.Id, page.WorkspaceId.Value, cancellationToken).ConfigureAwait(false);
            }
            return existing?.Role;
        }

        private async Task<string> RevokeDirectRoleAsync(PageEntity page, long userId, CancellationToken cancellationToken)
        {
            // If the user would still inherit a non-NONE role, deleting the row would let that
            // access return. A NONE row is stored instead; otherwise the row is simply deleted.
            var inherited = (await InheritedAccessAsync(page, userId, cancellationToken).ConfigureAwait(false)).Role;
            var revokedMessage = inherited != null && inherited != None
                ? "Revoked by local NONE (overrides inheritance)"
                : "Revoked direct role";
            if (inherited != null && inherited != None)
            {
                await _deps.Roles.SetRoleAsync(userId, page.Id, None, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await _deps.Roles.DeleteAsync(userId, page.Id, cancellationToken).ConfigureAwait(false);
            }
            await _deps.Roles.DeleteByInheritanceSourceAsync(userId, page.Id, cancellationToken).ConfigureAwait(false);
            await _deps.Shortcuts.DeleteAsync(userId, page.Id, cancellationToken).ConfigureAwait(false);
            return revokedMessage;
        }

        private async Task DenyAsync(Guid pageId, long userId, CancellationToken cancellationToken)
        {
            // SetRoleAsync returns a count; zero means no row was updated, so a NONE row is
            // inserted.
            var updated = await _deps.Roles.SetRoleAsync(userId, pageId, None, cancellationToken).ConfigureAwait(false);
            if (updated == 0)
            {
                await _deps.Roles.UpsertAsync(new UserPageRoleEntity { UserId = userId, PageId = pageId, Role = None }, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Resolves what the user would get without a row on this page. Ancestors are searched in
        /// the order the repository returns them, and the first with a row for the user wins. An
        /// ancestor NONE row also stops the search and comes back as "NONE", which is why callers
        /// compare against None.
        /// </summary>
        private async Task<(string Role, Guid? Source)> InheritedAccessAsync(PageEntity page, long userId, CancellationToken cancellationToken)
        {
            var ancestors = await _deps.Pages.GetAncestorsLightAsync(page.Id, cancellationToken).ConfigureAwait(false);
            if (ancestors.Count > 0)
            {
                var roles = (await _deps.Roles.GetByPagesAsync(ancestors.Select(a => a.Id).ToList(), cancellationToken).ConfigureAwait(false))
                    .Where(r => r.UserId == userId).ToList();
                foreach (var ancestor in ancestors)
                {
                    var role = roles.FirstOrDefault(r => r.PageId == ancestor.Id);
                    if (role != null)
                    {
                        return (role.Role, role.InheritanceSourcePageId ?? ancestor.Id);
                    }
                }
            }

            // The workspace role is consulted only if the user record exists. ROLE_OWNER maps to
            // FULL and ROLE_PARTICIPANT to EDIT; any other workspace role falls through to the
            // public check.
            if (page.WorkspaceId.HasValue
                && await _deps.Users.GetByIdAsync(userId, cancellationToken).ConfigureAwait(false) != null)
            {
                var wsRole = await _deps.WorkspaceRoles.GetRoleAsync(userId, page.WorkspaceId.Value, cancellationToken).ConfigureAwait(false);
                if (wsRole == "ROLE_OWNER")
                {
                    return ("FULL", null);
                }
                if (wsRole == "ROLE_PARTICIPANT")
                {
                    return ("EDIT", null);
                }
            }

            // Public pages give VIEW; otherwise (null, null). Only ancestor-derived results carry
            // a Source.
            return page.IsPublic ? ("VIEW", null) : (null, null);
        }

        private async Task<long?> OwnerIdAsync(PageEntity page, CancellationToken cancellationToken)
        {
            // A null page or a page without a workspace has no owner.
            return page?.WorkspaceId == null
                ? null
                : await _deps.WorkspaceRoleRepository.GetPrimaryOwnerIdAsync(page.WorkspaceId.Value, cancellationToken).ConfigureAwait(false);
        }

        private async Task AssertCanManageAsync(Guid pageId, long actorId, CancellationToken cancellationToken)
        {
            if (!await _deps.Access.CanManageAsync(pageId, actorId, cancellationToken).ConfigureAwait(false))
            {
                throw new ApiOperationException(403, "Access denied", "ERR403");
            }
        }

        private async Task AssertNotOwnerAsync(PageEntity page, long userId, string message, CancellationToken cancellationToken)
        {
            // For pages outside a workspace the owner id is null, so this never throws.
            if (await OwnerIdAsync(page, cancellationToken).ConfigureAwait(false) == userId)
            {
                throw new ApiOperationException(400, message, "ERR_OWNER");
            }
        }

        private async Task AssertNotArchivedAsync(PageEntity page, CancellationToken cancellationToken)
        {
            if (await _deps.Access.IsArchivedEffectiveAsync(page.Id, cancellationToken).ConfigureAwait(false))
            {
                throw new ArchivedPageOperationException();
            }
        }

        private static PageAccess ParseRole(string value)
        {
            // Trims and upper-cases invariantly, so " edit " parses as EDIT. IsDefined rejects
            // numeric strings such as "42", which TryParse would otherwise accept. Callers check
            // for null before calling.
            if (!Enum.TryParse<PageAccess>(value.Trim().ToUpper(CultureInfo.InvariantCulture), false, out var role)
                || !Enum.IsDefined(role))
            {
                throw new ApiOperationException(400, "Invalid role", "ERR_ROLE");
            }
            return role;
        }

        /// <summary>
        /// Unknown role strings rank 0, below VIEW.
        /// </summary>
        private static int Power(string role) => role switch
        {
            "OWNER" => 4,
            "FULL" => 3,
            "EDIT" => 2,
            "VIEW" => 1,
            _ => 0
        };
    }
}
