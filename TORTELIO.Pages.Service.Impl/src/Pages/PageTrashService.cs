/*
 * Lists a workspace's trashed pages for a user in two ways: one method allows only workspace
 * owners, the other any user holding a role there. Each method loads the workspace, checks the
 * user and their role, turns offset and limit into a clamped page size and page index, and asks
 * the page repository for that page. Slice then maps the returned entities and counts into the
 * result DTO.
 */
using TORTELIO.Pages.Dal.Pages;
using TORTELIO.Pages.Dal.Users;
using TORTELIO.Pages.Dal.Workspaces;
using TORTELIO.Pages.Service.Exceptions;
using TORTELIO.Pages.Service.Pages;
using TORTELIO.Pages.Service.Pages.Models;
using TORTELIO.Pages.Service.Workspaces;

namespace TORTELIO.Pages.Service.Impl.Pages;

public sealed class PageTrashService : IPageTrashService
{
    /// <summary>
    /// Limits above this are cut down to it, and limits below 1 become 1.
    /// </summary>
    private const int MaxPageSize = 1000;
    private readonly IPageRepository _pages;
    private readonly IWorkspaceRepository _workspaces;
    private readonly IUserRepository _users;
    private readonly IWorkspaceRoleService _roles;

    public PageTrashService(IPageRepository pages, IWorkspaceRepository workspaces,
        IUserRepository users, IWorkspaceRoleService roles)
    {
        _pages = pages;
        _workspaces = workspaces;
        _users = users;
        _roles = roles;
    }

    public async Task<PageTrashDto> ListOwnerTrashAsync(Guid workspaceId, long userId,
        int offset, int limit, string query, CancellationToken cancellationToken = default)
    {
        var workspace = await _workspaces.GetByIdAsync(workspaceId, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Workspace not found");

        // A missing user and a user who is not owner both end in the same 403.
        if (await _users.GetByIdAsync(userId, cancellationToken).ConfigureAwait(false) is null ||
            !await _roles.IsOwnerAsync(userId, workspace.Id, cancellationToken).ConfigureAwait(false))
        {
            throw new ApiOperationException(403, "Only owner can view workspace trash", "ERR403");
        }

        var size = Math.Clamp(limit, 1, MaxPageSize);
        // Integer division rounds the offset down to a page boundary: offset 250 with limit 100
        // gives page 2, offset 199 gives page 1, and a negative offset counts as 0.
        var page = Math.Max(0, offset) / size;
        var (items, total) = await _pages.GetTrashPageAsync(workspaceId, query ?? string.Empty,
            page, size, cancellationToken).ConfigureAwait(false);
        return Slice(items, total, page, offset, size);
    }

    public async Task<PageTrashDto> ListWorkspaceTrashAsync(Guid workspaceId, long userId,
        int offset, int limit, string query, CancellationToken cancellationToken = default)
    {
        var workspace = await _workspaces.GetByIdAsync(workspaceId, cancellationToken).ConfigureAwait(false)
            ?? throw new ApiOperationException(404, "Workspace not found", "ERR40");

        // A missing user raises a plain InvalidOperationException, not an ApiOperationException.
        if (await _users.GetByIdAsync(userId, cancellationToken).ConfigureAwait(false) is null)
        {
            throw new InvalidOperationException("User not found");
        }

        // Any role in the workspace is enough, since the role is only tested for null.
        if (await _roles.GetRoleAsync(userId, workspace.Id, cancellationToken).ConfigureAwait(false) is null)
        {
            throw new ApiOperationException(403, "Access Denied", "ERR81");
        }

        var size = Math.Clamp(limit, 1, MaxPageSize);
        var page = Math.Max(0, offset) / size;

        var (items, total) = await _pages.GetWorkspaceTrashPageAsync(workspaceId, query ?? string.Empty,
            page, size, cancellationToken).ConfigureAwait(false);

        return Slice(items, total, page, offset, size);
    }

    /// <summary>
    /// Both callers pass the clamped size as limit, so it is at least 1. TotalPages rounds up: a
    /// total of 250 with limit 100 gives 3. Offset is returned as the caller sent it, not moved to
    /// the page start.
    /// </summary>
    private static PageTrashDto Slice(IReadOnlyList<TORTELIO.Pages.Dal.Entities.PageEntity> items, long total,
        int page, int offset, int limit)
    {
        return new PageTrashDto
        {
            Pagination = new PageTrashPaginationDto
            {
                Offset = offset,
                Page = page,
                Limit = limit,
                Total = total,
                TotalPages = limit == 0 ? 1 : (int)Math.Ceiling((double)total / limit)
            },
            Pages = items.Select(p => new PageTrashItemDto
            {
                Id = p.Id.ToString(),
                Title = p.Title,
                Icon = p.Icon,
                DeletedAt = p.DeletedAt,
                ParentId = p.ParentPageId,
            }).ToList()
        };
    }
}
