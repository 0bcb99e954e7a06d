/*
 * Adds, removes and lists a user's favorite pages. AddAsync and RemoveAsync first check that the
 * page exists, that the user may view it (AddAsync also rejects archived lineage), and that the
 * user exists. Then, inside one unit-of-work transaction, they change the user's favorite link,
 * rewrite the page's list of user id strings and touch the page. The legacy variants change only
 * the link, with their own error codes and no transaction. ListAsync starts from the user's link
 * rows and filters the loaded pages.
 */
using TORTELIO.Pages.Dal;
using TORTELIO.Pages.Dal.Entities;
using TORTELIO.Pages.Dal.Pages;
using TORTELIO.Pages.Dal.Users;
using TORTELIO.Pages.Service.Exceptions;
using TORTELIO.Pages.Service.Pages;
using TORTELIO.Pages.Service.Pages.Models;
using System.Globalization;

namespace TORTELIO.Pages.Service.Impl.Pages;

/// <summary>
/// Favorites. Link rows are the source of truth; page_entity.favorites is kept for legacy
/// readers and written in the same unit of work (capability §11, §16).
/// </summary>
public sealed class PageFavoriteService : IPageFavoriteService
{
    private readonly IPagesUnitOfWork _unitOfWork;
    private readonly IPageRepository _pages;
    private readonly IUserRepository _users;
    /// <summary>
    /// Every permission and archive check in this class goes through this service rather than
    /// reading page facts directly.
    /// </summary>
    private readonly IPageAccessService _access;

    public PageFavoriteService(
        IPagesUnitOfWork unitOfWork,
        IPageRepository pages,
        IUserRepository users,
        IPageAccessService access)
    {
        _unitOfWork = unitOfWork;
        _pages = pages;
        _users = users;
        _access = access;
    }

    public async Task AddAsync(Guid pageId, long userId, CancellationToken cancellationToken = default)
    {
        // These checks run before the transaction opens, and their order decides which error a
        // caller sees when several apply. For example, a missing page reports its code before any
        // view or user check.
        await GetPageAsync(pageId, "ERR69", cancellationToken).ConfigureAwait(false);
        await AssertCanViewAsync(pageId, userId, cancellationToken).ConfigureAwait(false);
        if (await _access.IsArchivedEffectiveAsync(pageId, cancellationToken).ConfigureAwait(false))
        {
            throw new ArchivedPageOperationException();
        }
        await GetUserAsync(userId, "ERR70", cancellationToken).ConfigureAwait(false);

        // CommitAsync is the last step, so any throw between here and there leaves the transaction
        // uncommitted.
        await using var transaction = await _unitOfWork.BeginAsync(cancellationToken).ConfigureAwait(false);
        // The duplicate check runs inside the transaction, just before the link is written.
        if (await _users.HasFavoriteAsync(userId, pageId, cancellationToken).ConfigureAwait(false))
        {
            throw new ApiOperationException(400, "Page already in favorites", "ERR71");
        }

        await _users.AddFavoriteAsync(userId, pageId, cancellationToken).ConfigureAwait(false);
        // The user id string is appended to whatever the page list holds. For example, ["7"] with
        // user 42 becomes ["7", "42"]. The invariant culture keeps the digits plain.
        var favorites = (await CurrentPageFavoritesAsync(pageId, cancellationToken).ConfigureAwait(false)).ToList();
        favorites.Add(userId.ToString(CultureInfo.InvariantCulture));
        await _pages.SetPageFavoritesAsync(pageId, favorites, cancellationToken).ConfigureAwait(false);
        // The page is stamped with local time from DateTime.Now.
        await _pages.TouchAsync(pageId, DateTime.Now, cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task RemoveAsync(Guid pageId, long userId, CancellationToken cancellationToken = default)
    {
        // Unlike AddAsync, there is no archive check, so a favorite can be removed from a page in
        // archived lineage.
        await GetPageAsync(pageId, "ERR404", cancellationToken).ConfigureAwait(false);
        await AssertCanViewAsync(pageId, userId, cancellationToken).ConfigureAwait(false);
        await GetUserAsync(userId, "ERR66", cancellationToken).ConfigureAwait(false);

        await using var transaction = await _unitOfWork.BeginAsync(cancellationToken).ConfigureAwait(false);
        if (!await _users.HasFavoriteAsync(userId, pageId, cancellationToken).ConfigureAwait(false))
        {
            throw new ApiOperationException(400, "Page not in favorites", "ERR67");
        }

        await _users.RemoveFavoriteAsync(userId, pageId, cancellationToken).ConfigureAwait(false);
        var favorites = (await CurrentPageFavoritesAsync(pageId, cancellationToken).ConfigureAwait(false)).ToList();
        // Only the first matching entry is removed. If the id is absent, the list is written back
        // unchanged.
        var index = favorites.IndexOf(userId.ToString(CultureInfo.InvariantCulture));
        if (index >= 0)
        {
            favorites.RemoveAt(index);
        }

        await _pages.SetPageFavoritesAsync(pageId, favorites, cancellationToken).ConfigureAwait(false);
        await _pages.TouchAsync(pageId, DateTime.Now, cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A user's favorites are shared user⇄page, never a single page. The optional
    /// <paramref name="workspaceId"/> is a narrowing view for the current workspace, not an
    /// identity boundary — otherwise switching workspaces would present one user with a
    /// different set of favorites (capability §16, ERR_PAGES.md).
    /// </summary>
    public async Task<IReadOnlyList<FavoritePageDto>> ListAsync(
        long userId,
        Guid? workspaceId,
        CancellationToken cancellationToken = default)
    {
        await GetUserAsync(userId, "ERR73", cancellationToken).ConfigureAwait(false);
        var pageIds = await _users.GetFavoritePageIdsAsync(userId, cancellationToken).ConfigureAwait(false);
        if (pageIds.Count == 0)
        {
            return Array.Empty<FavoritePageDto>();
        }

        // Duplicate link ids are collapsed before the pages are loaded.
        var pages = await _pages.GetByIdsLightAsync(pageIds.Distinct().ToList(), cancellationToken)
            .ConfigureAwait(false);

        var result = new List<FavoritePageDto>();
        // Pages are sorted by creation time, then by id, for a stable order. Each page that passes
        // the deleted and workspace filters costs two more access calls.
        foreach (var page in pages.OrderBy(p => p.CreatedAt).ThenBy(p => p.Id))
        {
            if (page.IsDeleted)
            {
                continue;
            }
            // A null workspaceId keeps favorites from every workspace.
            if (workspaceId is not null && page.WorkspaceId != workspaceId)
            {
                continue;
            }
            if (await _access.IsArchivedEffectiveAsync(page.Id, cancellationToken).ConfigureAwait(false))
            {
                continue;
            }
            if (await _access.CanViewAsync(page.Id, userId, cancellationToken).ConfigureAwait(false))
            {
                result.Add(ToDto(page));
            }
        }

        return result;
    }

    /// <summary>
    /// The old API only verifies that the page and user exist before changing favorite_link_entity;
    /// it does not require write access (old PageServiceImpl.addFavoritePageUser). These wrappers keep
    /// that R-compat contract without exposing it through the new writer package.
    /// </summary>
    public async Task AddLegacyAsync(Guid pageId, long userId, CancellationToken cancellationToken = default)
    {
        // Unlike AddAsync, this opens no transaction, leaves the page favorites list alone and
        // does not touch the page. An archived page yields a 409 ApiOperationException instead of
        // ArchivedPageOperationException.
        if (await _pages.GetByIdAsync(pageId, cancellationToken).ConfigureAwait(false) is null)
        {
            throw new ApiOperationException(404, "Page not found", "ERR29");
        }
        await AssertCanViewAsync(pageId, userId, cancellationToken).ConfigureAwait(false);
        if (await _access.IsArchivedEffectiveAsync(pageId, cancellationToken).ConfigureAwait(false))
        {
            throw new ApiOperationException(409, "Page is archived", "ERR_STATE");
        }
        if (await _users.GetByIdAsync(userId, cancellationToken).ConfigureAwait(false) is null)
        {
            throw new ApiOperationException(404, "User not found", "ERR30");
        }
        if (await _users.HasFavoriteAsync(userId, pageId, cancellationToken).ConfigureAwait(false))
        {
            throw new ApiOperationException(400, "Page already in favorites", "ERR31");
        }
        await _users.AddFavoriteAsync(userId, pageId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Only page existence, user existence and the link are checked. There is no view or archive
    /// check.
    /// </summary>
    public async Task RemoveLegacyAsync(Guid pageId, long userId, CancellationToken cancellationToken = default)
    {
        if (await _pages.GetByIdAsync(pageId, cancellationToken).ConfigureAwait(false) is null)
        {
            throw new ApiOperationException(404, "Page not found", "ERR32");
        }
        if (await _users.GetByIdAsync(userId, cancellationToken).ConfigureAwait(false) is null)
        {
            throw new ApiOperationException(404, "User not found", "ERR33");
        }
        if (!await _users.HasFavoriteAsync(userId, pageId, cancellationToken).ConfigureAwait(false))
        {
            throw new ApiOperationException(400, "Page not in favorites", "ERR34");
        }
        await _users.RemoveFavoriteAsync(userId, pageId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// AddedAt is filled from the page's CreatedAt, and a null WorkspaceId stays null.
    /// </summary>
    private static FavoritePageDto ToDto(PageEntity page)
    {
        return new FavoritePageDto
        {
            Id = page.Id.ToString(),
            Title = page.Title,
            Icon = page.Icon,
            WorkspaceId = page.WorkspaceId?.ToString(),
            IsPublic = page.IsPublic,
            AddedAt = page.CreatedAt,
            IsDeleted = page.IsDeleted,
        };
    }

    private async Task<IReadOnlyList<string>> CurrentPageFavoritesAsync(Guid pageId, CancellationToken cancellationToken)
    {
        // The batch lookup is called with one id. A missing entry is treated as an empty list.
        var values = await _pages.GetPageFavoritesAsync(new[] { pageId }, cancellationToken).ConfigureAwait(false);
        return values.TryGetValue(pageId, out var value) ? value : Array.Empty<string>();
    }

    /// <summary>
    /// Returns nothing. It only throws a 404 carrying the caller's code.
    /// </summary>
    private async Task GetPageAsync(Guid pageId, string notFoundCode, CancellationToken cancellationToken)
    {
        if (await _pages.GetByIdAsync(pageId, cancellationToken).ConfigureAwait(false) is null)
        {
            throw new ApiOperationException(404, "Page not found", notFoundCode);
        }
    }

    private async Task GetUserAsync(long userId, string notFoundCode, CancellationToken cancellationToken)
    {
        if (await _users.GetByIdAsync(userId, cancellationToken).ConfigureAwait(false) is null)
        {
            throw new ApiOperationException(404, "User not found", notFoundCode);
        }
    }

    /// <summary>
    /// A failed view check always throws 403 with the fixed code ERR403, whatever the caller.
    /// </summary>
    private async Task AssertCanViewAsync(Guid pageId, long userId, CancellationToken cancellationToken)
    {
        if (!await _access.CanViewAsync(pageId, userId, cancellationToken).ConfigureAwait(false))
        {
            throw new ApiOperationException(403, "You do not have permission to view this page", "ERR403");
        }
    }
}
