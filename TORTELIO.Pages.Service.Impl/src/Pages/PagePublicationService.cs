/*
 * Changes whether a page, and optionally its subtree, is public. It first checks that the page
 * exists, that the user may edit it, that neither it nor an ancestor is deleted, and that it is
 * not archived. All changes run in one unit-of-work transaction: SetPublicAsync applies the target
 * page, then ChildrenAsync walks child pages depth first with a shared visited set. For each page,
 * ApplyAsync sets the flags through a version snapshot, extracts the file ids that its saved
 * content and cover refer to, and makes those files public or private, keeping public any file
 * still used by other public pages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using TORTELIO.Pages.Dal;
using TORTELIO.Pages.Dal.Entities;
using TORTELIO.Pages.Dal.Files;
using TORTELIO.Pages.Dal.Pages;
using TORTELIO.Pages.Service.Exceptions;
using TORTELIO.Pages.Service.Files;
using TORTELIO.Pages.Service.Pages;

namespace TORTELIO.Pages.Service.Impl.Pages;

public sealed class PagePublicationService : IPagePublicationService
{
    /// <summary>
    /// Идентификаторы файлов, на которые указывают ссылки на файлы в контенте страницы и её обложке.
    /// </summary>
    private static readonly Regex FileId =
        new(@"(?:/app)?/v1/files(?:/download)?/([0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12})", RegexOptions.CultureInvariant);

    private readonly IPagesUnitOfWork _unitOfWork;
    private readonly IPageRepository _pages;
    private readonly IFileMetadataRepository _files;
    private readonly IPageAccessService _access;
    private readonly IPageVersionSnapshotService _snapshots;
    private readonly IStoredFileService _storedFiles;
    private readonly ILogger<PagePublicationService> _logger;

    public PagePublicationService(
        IPagesUnitOfWork unitOfWork,
        IPageRepository pages,
        IFileMetadataRepository files,
        IPageAccessService access,
        IPageVersionSnapshotService snapshots,
        IStoredFileService storedFiles,
        ILogger<PagePublicationService> logger)
    {
        _unitOfWork = unitOfWork;
        _pages = pages;
        _files = files;
        _access = access;
        _snapshots = snapshots;
        _storedFiles = storedFiles;
        _logger = logger;
    }

    public async Task SetPublicAsync(Guid pageId, bool isPublic, bool includeChildren, string? publicLang, long userId, CancellationToken cancellationToken = default)
    {
        // Checks run in this order, and each one stops the call before any write: missing page, no
        // edit right (403), deleted page or ancestor, archived page.
        var page = await _pages.GetByIdAsync(pageId, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Page not found");

        if (!await _access.CanEditAsync(pageId, userId, cancellationToken).ConfigureAwait(false))
            throw new ApiOperationException(403, "You do not have permission to modify this page", "ERR403");

        var ancestors = await _pages.GetAncestorsLightAsync(pageId, cancellationToken).ConfigureAwait(false);
        if (page.DeletedAt.HasValue || page.IsDeleted || ancestors.Any(a => a.DeletedAt.HasValue || a.IsDeleted))
            throw new InvalidOperationException("Cannot change visibility for deleted subtree");

        if (await _access.IsArchivedEffectiveAsync(pageId, cancellationToken).ConfigureAwait(false))
            throw new ArchivedPageOperationException("Cannot change visibility for archived page");

        // Every page and file flag change below shares this transaction; an exception before
        // CommitAsync leaves the whole change uncommitted.
        await using var transaction = await _unitOfWork.BeginAsync(cancellationToken).ConfigureAwait(false);

        // Seeded with the target page so it is never applied a second time if it shows up again
        // among its children.
        var visited = new HashSet<Guid> { pageId };

        // Unpublishing ignores includeChildren and publicLang: the page and every reachable
        // descendant that is not deleted or archived become private.
        if (!isPublic)
        {
            await ApplyAsync(page.Id, false, false, null, userId, cancellationToken).ConfigureAwait(false);
            await ChildrenAsync(page.Id, false, false, null, userId, visited, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            // A language already stored on the page wins over the argument: stored en with
            // argument de keeps en, and the argument is used only when the stored value is blank.
            var lang = string.IsNullOrWhiteSpace(page.PublicLang) ? publicLang : page.PublicLang;

            await ApplyAsync(page.Id, true, includeChildren, lang, userId, cancellationToken).ConfigureAwait(false);

            // Without includeChildren the children are not left as they were but made private, so
            // publishing only the page hides a subtree that was public before.
            if (includeChildren)
                await ChildrenAsync(page.Id, true, true, lang, userId, visited, cancellationToken).ConfigureAwait(false);
            else
                await ChildrenAsync(page.Id, false, false, null, userId, visited, cancellationToken).ConfigureAwait(false);
        }

        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Depth-first walk; a child that was already visited, is deleted or is effectively archived is
    /// skipped together with everything below it, because the recursive call is never reached for
    /// it.
    /// </summary>
    private async Task ChildrenAsync(Guid parentId, bool isPublic, bool includeChildren, string? lang, long userId, HashSet<Guid> visited, CancellationToken cancellationToken)
    {
        var children = await _pages.GetAllChildrenLightAsync(parentId, cancellationToken).ConfigureAwait(false);
        foreach (var child in children)
        {
            if (!visited.Add(child.Id))
                continue;

            if (child.DeletedAt.HasValue || child.IsDeleted)
                continue;

            if (await _access.IsArchivedEffectiveAsync(child.Id, cancellationToken).ConfigureAwait(false))
                continue;

            await ApplyAsync(child.Id, isPublic, includeChildren, lang, userId, cancellationToken).ConfigureAwait(false);
            await ChildrenAsync(child.Id, isPublic, includeChildren, lang, userId, visited, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Применяет видимость к самой странице через снимок версии и «поднимает»/«опускает» публичность файлов,
    /// на которые ссылается её контент.
    /// </summary>
    private async Task ApplyAsync(Guid pageId, bool isPublic, bool includeChildren, string? lang, long userId, CancellationToken cancellationToken)
    {
        // Captured from the mutation callback so the file scan reads the page as saved; if the
        // callback never runs it stays null, ReferencedFileIds returns nothing and no files are
        // touched.
        PageEntity? saved = null;

        await _snapshots.MutateAndSnapshotAsync(new PageSnapshotRequest { PageId = pageId, UserId = userId, Comment = "Update page visibility" }, page =>
        {
            page.IsPublic = isPublic;
            page.HasChildren = isPublic && includeChildren;
            // PublicLang is written only when publishing, so unpublishing keeps the previous
            // language, which a later publication then prefers over its argument.
            if (isPublic)
                page.PublicLang = lang;

            saved = page;
        }, cancellationToken).ConfigureAwait(false);

        var referenced = ReferencedFileIds(saved);
        if (referenced.Count == 0)
            return;

        if (isPublic)
        {
            // публикация страницы не должна вывести в открытый доступ файл, который пользователь публиковать не вправе
            var owned = await _storedFiles.FilterPublishableAsync(referenced, userId, cancellationToken).ConfigureAwait(false);
            if (owned.Count < referenced.Count)
            {
                _logger.LogWarning("PAGES.PUBLIC skipped foreign files pageId={PageId} uid={UserId} count={Count}",
                    pageId, userId, referenced.Count - owned.Count);
            }

            if (owned.Count == 0)
                return;

            var raised = await _files.SetPublicAsync(owned, true, cancellationToken).ConfigureAwait(false);
            if (raised > 0)
                _logger.LogInformation("PAGES.PUBLIC published embedded files pageId={PageId} count={Count}", pageId, raised);
        }
        else
        {
            // файлы, которые используют другие публичные страницы, остаются публичными
            var usedBy = await _pages.GetFilesUsedByPublicPagesAsync(referenced, pageId, cancellationToken).ConfigureAwait(false);
            // Example: referenced ids a, b and c, with b used by another public page, leave a and
            // c to be made private; Except also removes duplicates.
            var orphanedIds = referenced.Except(usedBy, StringComparer.Ordinal).ToList();
            if (orphanedIds.Count == 0)
                return;

            var lowered = await _files.SetPublicAsync(orphanedIds, false, cancellationToken).ConfigureAwait(false);
            if (lowered > 0)
                _logger.LogInformation("PAGES.PUBLIC unpublished orphan files pageId={PageId} count={Count}", pageId, lowered);
        }
    }

    /// <summary>
    /// Идентификаторы файлов, на которые указывают сохранённый контент страницы и обложка.
    /// </summary>
    private static IReadOnlyList<string> ReferencedFileIds(PageEntity? page)
    {
        var ids = new List<string>();
        if (page == null)
            return ids;

        Collect(page.Content, ids);
        AddMatches(page.CoverPictureUrl, ids);

        // AddMatches already lowercased the ids, so the same GUID written in different letter case
        // collapses into one entry here.
        return ids.Distinct(StringComparer.Ordinal).ToList();
    }

    private static void Collect(JToken? token, List<string> ids)
    {
        // Recursively visits every string value in the content JSON, however deeply it is nested
        // in objects and arrays; property names, numbers, booleans and nulls are not scanned.
        switch (token)
        {
            case JValue value when value.Type == JTokenType.String:
                AddMatches(value.Value<string>(), ids);
                break;
            case JObject obj:
                foreach (var property in obj.Properties())
                    Collect(property.Value, ids);
                break;
            case JArray array:
                foreach (var item in array)
                    Collect(item, ids);
                break;
        }
    }

    private static void AddMatches(string? text, List<string> ids)
    {
        if (string.IsNullOrWhiteSpace(text))
            return;

        // Each match contributes its GUID group in lower case, whether the link is
        // /app/v1/files/download/ or /v1/files/ followed by the GUID; a string can hold several
        // links, and all of them are collected.
        foreach (Match match in FileId.Matches(text))
            ids.Add(match.Groups[1].Value.ToLowerInvariant());
    }
}
