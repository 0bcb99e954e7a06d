/*
 * Works out a user's access level on a page from one set of facts that the page repository loads,
 * for both live and archived pages. Each async check fetches those facts with GetAccessFactsAsync
 * and hands them to the static resolvers Live or Archived. Allows then compares the resolved level
 * with the one needed: FULL covers EDIT and VIEW, and EDIT covers VIEW. Lineage archive queries go
 * straight to IsArchivedInLineageAsync. The repository is the only state the class keeps.
 */
using TORTELIO.Pages.Dal.Enums;
using TORTELIO.Pages.Dal.Pages;
using TORTELIO.Pages.Service.Pages;

namespace TORTELIO.Pages.Service.Impl.Pages;

public sealed class PageAccessService : IPageAccessService
{
    private readonly IPageRepository _pages;

    public PageAccessService(IPageRepository pages)
    {
        _pages = pages;
    }

    public async Task<PageAccess?> GetEffectiveAccessAsync(
        Guid pageId,
        long userId,
        CancellationToken cancellationToken = default)
    {
        var facts = await _pages
            .GetAccessFactsAsync(pageId, userId, cancellationToken)
            .ConfigureAwait(false);
        // Live returns null when the page is missing or no role applies, so callers get null
        // rather than an exception.
        return Live(facts);
    }

    public async Task<PageAccess?> GetArchivedAccessAsync(
        Guid pageId,
        long userId,
        CancellationToken cancellationToken = default)
    {
        var facts = await _pages
            .GetAccessFactsAsync(pageId, userId, cancellationToken)
            .ConfigureAwait(false);
        // This gives null unless the facts carry an ArchiveScopeId and ArchivedAccess parses to a
        // level.
        return Archived(facts);
    }

    public async Task<bool> CanViewAsync(
        Guid pageId,
        long userId,
        CancellationToken cancellationToken = default)
    {
        var facts = await _pages
            .GetAccessFactsAsync(pageId, userId, cancellationToken)
            .ConfigureAwait(false);
        return CanView(facts);
    }

    /// <summary>
    /// When ArchiveScopeId is set, only Archived is consulted and workspace roles are ignored. For
    /// example, an owner on an archived page whose ArchivedAccess is blank gets false.
    /// </summary>
    internal static bool CanView(PageAccessFacts facts)
    {
        if (facts is null || !facts.PageExists)
        {
            return false;
        }

        return Allows(facts.ArchiveScopeId is not null
            ? Archived(facts)
            : Live(facts), PageAccess.VIEW);
    }

    /// <summary>
    /// Collapses the live level to one of three values. A null level also falls through to VIEW, so
    /// the result alone does not show that the user may view the page.
    /// </summary>
    internal static PageAccess TreeRole(PageAccessFacts facts)
    {
        var access = Live(facts);
        return Allows(access, PageAccess.FULL)
            ? PageAccess.FULL
            : Allows(access, PageAccess.EDIT)
                ? PageAccess.EDIT
                : PageAccess.VIEW;
    }

    public async Task<bool> CanEditAsync(
        Guid pageId,
        long userId,
        CancellationToken cancellationToken = default)
    {
        var access = await GetEffectiveAccessAsync(pageId, userId, cancellationToken)
            .ConfigureAwait(false);
        // Only the live resolution is used here, so ArchiveScopeId has no effect on the result.
        return Allows(access, PageAccess.EDIT);
    }

    public async Task<bool> CanManageAsync(
        Guid pageId,
        long userId,
        CancellationToken cancellationToken = default)
    {
        var access = await GetEffectiveAccessAsync(pageId, userId, cancellationToken)
            .ConfigureAwait(false);
        return Allows(access, PageAccess.FULL);
    }

    public async Task<bool> CanManageArchivedAsync(
        Guid pageId,
        long userId,
        CancellationToken cancellationToken = default)
    {
        var access = await GetArchivedAccessAsync(pageId, userId, cancellationToken)
            .ConfigureAwait(false);
        return Allows(access, PageAccess.FULL);
    }

    public async Task<PageAccess> GetTreeRoleAsync(
        Guid pageId,
        long userId,
        CancellationToken cancellationToken = default)
    {
        var access = await GetEffectiveAccessAsync(pageId, userId, cancellationToken)
            .ConfigureAwait(false);
        // This is the same ladder as TreeRole, applied to freshly fetched facts.
        return Allows(access, PageAccess.FULL)
            ? PageAccess.FULL
            : Allows(access, PageAccess.EDIT)
                ? PageAccess.EDIT
                : PageAccess.VIEW;
    }

    public Task<bool> IsArchivedEffectiveAsync(
        Guid pageId,
        CancellationToken cancellationToken = default)
    {
        return _pages.IsArchivedInLineageAsync(pageId, true, cancellationToken);
    }

    public Task<bool> HasArchivedAncestorAsync(
        Guid pageId,
        CancellationToken cancellationToken = default)
    {
        return _pages.IsArchivedInLineageAsync(pageId, false, cancellationToken);
    }

    /// <summary>
    /// A null have, or any value outside the three levels, gives false. For example, Allows(EDIT,
    /// FULL) is false and Allows(FULL, VIEW) is true.
    /// </summary>
    public static bool Allows(PageAccess? have, PageAccess need)
    {
        return have switch
        {
            PageAccess.FULL => true,
            PageAccess.EDIT => need is PageAccess.VIEW or PageAccess.EDIT,
            PageAccess.VIEW => need is PageAccess.VIEW,
            _ => false,
        };
    }

    internal static PageAccess? Live(PageAccessFacts? facts)
    {
        if (facts is null || !facts.PageExists)
        {
            return null;
        }

        // The owner check comes first, so a lower page role never demotes an owner. Both workspace
        // role checks require UserExists.
        if (facts.UserExists && facts.WorkspaceRole == "ROLE_OWNER")
        {
            return PageAccess.FULL;
        }

        // An explicit page role beats the participant default. For example, a participant whose
        // page role is "VIEW" gets VIEW, not EDIT.
        var page = Parse(facts.PageRole);
        if (page is not null)
        {
            return page.Value;
        }

        return facts.UserExists && facts.WorkspaceRole == "ROLE_PARTICIPANT"
            ? PageAccess.EDIT
            : null;
    }

    internal static PageAccess? Archived(PageAccessFacts? facts)
    {
        if (facts is null || !facts.PageExists)
        {
            return null;
        }

        if (facts.ArchiveScopeId is null)
        {
            return null;
        }

        return Parse(facts.ArchivedAccess);
    }

    private static PageAccess? Parse(string? value)
    {
        // Parsing is case-sensitive because ignoreCase is false, so "view" gives null. Blank or
        // null input also gives null.
        return !string.IsNullOrWhiteSpace(value) && Enum.TryParse(value, false, out PageAccess access)
            ? access
            : null;
    }
}
