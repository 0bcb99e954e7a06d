/*
 * Serves pages to unauthenticated readers. GetAsync resolves the argument as a Guid or a short URL
 * and answers deleted, archived or non-public pages with one identical 404. It then picks the site
 * root from the page and its ancestors, and checks the PIN of a crypted page against stored
 * settings. Failures are counted per page in the memory cache, so the fifth consecutive failure
 * returns 423. The page is then mapped to a details DTO, and the visible child tree is built
 * recursively from the root. The ancestor list is fetched once and shared by the visibility check
 * and the root search.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json.Linq;
using TORTELIO.Pages.Dal.Entities;
using TORTELIO.Pages.Dal.Pages;
using TORTELIO.Pages.Service.Exceptions;
using TORTELIO.Pages.Service.Pages;
using TORTELIO.Pages.Service.Pages.Models;

namespace TORTELIO.Pages.Service.Impl.Pages;

/// <summary>
/// Читает страницу без авторизации. Проверки остаются в сервисе. Пять неверных PIN подряд
/// блокируют страницу на 15 минут.
/// </summary>
public sealed class PublicPageService: IPublicPageService
{
    /// <summary>
    /// Absolute lifetime of the failure counter, measured from the first failed PIN, not from the
    /// moment the lock is reached.
    /// </summary>
    static readonly TimeSpan PinLockout = TimeSpan.FromMinutes (15);
    const int MaxPinAttempts = 5;

    /// <summary>
    /// Mutable holder kept by reference in the cache, so incrementing Count changes the cached
    /// counter without writing the entry back.
    /// </summary>
    private sealed class PinAttempts
    {
        public int Count;
    }

    readonly IMemoryCache _cache;
    readonly IPageRepository _pages;
    readonly IPagePinRepository _pins;
    readonly IPageAccessService _access;

    public PublicPageService (
        IPageRepository pages,
        IPagePinRepository pins,
        IPageAccessService access,
        IMemoryCache cache)
    {
        _cache = cache;
        _pages = pages;
        _pins = pins;
        _access = access;
    }

    /// <summary>
    /// Возвращает страницу по ID или публичному короткому адресу. Защищённая страница требует
    /// корректного PIN. Ошибки намеренно одинаковые, чтобы не раскрывать существование страницы.
    /// </summary>
    public async Task<PublicPageDto> GetAsync (
        string pageIdOrShortUrl,
        string? pin,
        CancellationToken cancellationToken = default)
    {
        // A string that parses as a Guid is looked up only as an ID; any other string is looked up
        // only as a short URL.
        var page = Guid.TryParse (pageIdOrShortUrl, out var id)
            ? await _pages.GetByIdAsync (id, cancellationToken).ConfigureAwait (false)
            : await _pages.GetByShortUrlAsync (pageIdOrShortUrl, cancellationToken).ConfigureAwait (false);
        if (page is null)
            throw NotFound ();
        // Both loops below stop at the first deleted entry, so the order of this list decides
        // which ancestors can include or root the page.
        var ancestors = await _pages.GetAncestorsLightAsync (page.Id, cancellationToken).ConfigureAwait (false);
        if (!await IsPublicOrIncludedAsync (page, ancestors, cancellationToken).ConfigureAwait (false))
            throw NotFound ();
        // The root is resolved before the PIN check, and the tree is built from it whether or not
        // a PIN was given.
        var root = await SiteRootAsync (page, ancestors, cancellationToken).ConfigureAwait (false);
        if (page.IsCrypted)
        {
            // With no PIN settings stored for a crypted page, the request fails with 400 ERR103
            // even when a PIN was supplied.
            var pageSettings = await _pins.GetByPageAsync (page.Id, cancellationToken).ConfigureAwait (false)
                ?? throw new ApiOperationException (400, "PIN is required for this page", "ERR103");
            var key = $"page-pin:{page.Id}";
            // Without a PIN, the page and its tree are still returned, but with empty content, and
            // no attempt is counted.
            if (pin is null)
            {
                // Допустимый пустой JSON защищённой страницы без PIN.
                page.Content = new JObject ();
            }
            else
            {
                // The lock is checked before comparing, so once the counter reaches 5 even the
                // correct PIN is rejected until the cache entry expires.
                if (_cache.TryGetValue (key, out PinAttempts? attempts) && attempts!.Count >= MaxPinAttempts)
                    throw new ApiOperationException (423, "Page is locked due to multiple incorrect PIN attempts", "ERR10001");
                if (!PinEquals (pageSettings.Pin, pin))
                {
                    // The expiration is set only when the entry is created, so later failures do
                    // not extend it: failures at minute 0 and minute 10 both expire at minute 15.
                    var failed = _cache.GetOrCreate (key, entry =>
                    {
                        entry.AbsoluteExpirationRelativeToNow = PinLockout;
                        return new PinAttempts ();
                    })!;
                    // Failures one to four return 400 ERR10000; the fifth increment reaches 5 and
                    // returns 423 at once, and the check above then blocks further attempts.
                    if (Interlocked.Increment (ref failed.Count) >= MaxPinAttempts)
                        throw new ApiOperationException (423, "Page is locked due to multiple incorrect PIN attempts", "ERR10001");
                    throw new ApiOperationException (400, "Incorrect PIN", "ERR10000");
                }
                // A correct PIN clears the counter, so only failures without a success between
                // them add up to a lock.
                _cache.Remove (key);
            }
        }
        var metadata = Document (page);
        var dto = new PublicPageDto { Document =  metadata };
        // Дерево строится от опубликованного корня и исключает ветви без включённой публичности.
        dto.Tree = await TreeAsync (
            root,
            new HashSet<Guid> { root.Id },
            cancellationToken).ConfigureAwait (false);
        dto.RootParentId = root.Id;
        // Blank or whitespace PublicLang on the root falls back to "ru".
        dto.Lang = string.IsNullOrWhiteSpace(root.PublicLang)
            ? "ru"
            : root.PublicLang;
        return dto;
    }

    /// <summary>
    /// Сравнивает PIN за постоянное время.
    /// </summary>
    static bool PinEquals (string? expected, string? actual)
    {
        // A missing stored or supplied PIN never matches; FixedTimeEquals also returns false when
        // the UTF-8 byte lengths differ.
        if (expected is null || actual is null) return false;
        // Сравнение байтов не зависит от длины совпавшего префикса.
        return CryptographicOperations.FixedTimeEquals (
            System.Text.Encoding.UTF8.GetBytes (expected),
            System.Text.Encoding.UTF8.GetBytes (actual));
    }

    /// <summary>
    /// Возвращает одинаковую ошибку для отсутствия страницы, удаления, архивации и закрытия.
    /// </summary>
    static ApiOperationException NotFound () =>
        new (404, "Page not found or not public", "ERR101");

    /// <summary>
    /// Преобразует сущность в публичный документ.
    /// </summary>
    static PageDetailsDto Document (PageEntity page) => new ()
    {
        Title = page.Title,
        Icon = page.Icon,
        CoverPicture = new PageCoverDto
        {
            Url = page.CoverPictureUrl,
            VerticalPosition = page.VerticalPosition
        },
        Content = page.Content,
        Favorite = Array.Empty<string> (),
        PageSettings = new PageSettingsDto
        {
            Font = page.Font,
            SmallText = page.SmallText,
            FullWidth = page.FullWidth,
            Lock = page.Lock
        },
        Path = page.Path,
        WorkspaceId = page.WorkspaceId?.ToString (),
        Reference = page.Reference,
        CreatedAt = PageService.UtcIso (page.CreatedAt),
        Id = page.Id,
        UpdatedAt = PageService.UtcIso (page.UpdatedAt),
        IsDeleted = page.DeletedAt.HasValue,
        DeletedAt = PageService.UtcIso (page.DeletedAt),
        IsPublic = page.IsPublic,
        IncludeChildren = page.HasChildren,
        ParentId = page.ParentPageId,
        Iscrypted = page.IsCrypted
    };

    /// <summary>
    /// Страница видна при включённой публичности. Публичный предок с HasChildren включает
    /// ветвь. Удалённая или архивная страница не видна.
    /// </summary>
    async Task<bool> IsPublicOrIncludedAsync (
        PageEntity page,
        IReadOnlyList<PageEntity> ancestors,
        CancellationToken cancellationToken)
    {
        // Both the DeletedAt timestamp and the IsDeleted flag hide the page, and either one is
        // enough.
        if (page.DeletedAt.HasValue || page.IsDeleted)
            return false;
        // Archive state comes from the access service and is checked before IsPublic, so an
        // archived public page still gets the 404.
        if (await _access.IsArchivedEffectiveAsync (page.Id, cancellationToken).ConfigureAwait (false))
            return false;
        if (page.IsPublic)
            return true;
        // Ancestor archive state is not checked in this loop; a deleted ancestor met before any
        // including ancestor hides the page.
        foreach (var ancestor in ancestors)
        {
            if (ancestor.DeletedAt.HasValue || ancestor.IsDeleted)
                return false;
            if (ancestor.IsPublic && ancestor.HasChildren)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Определяет корень публичной ветви: самый дальний публичный узел с HasChildren
    /// до первого удалённого или архивного узла.
    /// </summary>
    async Task<PageEntity> SiteRootAsync (
        PageEntity page,
        IReadOnlyList<PageEntity> ancestors,
        CancellationToken cancellationToken)
    {
        PageEntity? root = null;
        // The page itself is tested first, then each ancestor; every later match overwrites root,
        // so the last qualifying node before a deleted or archived one wins.
        foreach (var current in new[] { page }.Concat (ancestors))
        {
            if (current.DeletedAt.HasValue || current.IsDeleted)
                break;
            if (await _access.IsArchivedEffectiveAsync (current.Id, cancellationToken).ConfigureAwait (false))
                break;
            if (current.IsPublic && current.HasChildren)
                root = current;
        }
        // When no node is public with HasChildren, for example a public leaf page, the page itself
        // becomes the root.
        return root ?? page;
    }

    /// <summary>
    /// Строит дерево публичных дочерних страниц. Множество посещённых идентификаторов
    /// исключает циклическую ссылку.
    /// </summary>
    async Task<PublicPageTreeDto> TreeAsync (PageEntity page, HashSet<Guid> visited, CancellationToken cancellationToken)
    {
        var children = new List<PublicPageTreeDto> ();
        // When HasChildren is false, no children query is made and the node is returned with an
        // empty list.
        if (page.HasChildren)
        {
            var visible = new List<PageEntity> ();
            foreach (var child in await _pages.GetAllChildrenLightAsync (
                page.Id, cancellationToken).ConfigureAwait (false))
            {
                // Each child needs its own IsPublic flag; being under an including ancestor is not
                // enough for it to appear in the tree.
                if (child.IsPublic
                    && child.DeletedAt == null
                    && !child.IsDeleted
                    && child.ArchivedAt == null
                    && !await _access.IsArchivedEffectiveAsync (child.Id, cancellationToken).ConfigureAwait (false))
                    visible.Add (child);
            }
            // Children are ordered by Order, and visited.Add returns false for an ID already in
            // the tree, which skips cycles and repeated pages instead of recursing forever.
            foreach (var child in visible.OrderBy (c => c.Order))
                if (visited.Add (child.Id))
                    children.Add (await TreeAsync (child, visited, cancellationToken).ConfigureAwait (false));
        }

        // Tree nodes carry raw timestamps and a string ID, unlike the ISO strings in the page
        // document.
        return new PublicPageTreeDto
        {
            Title = page.Title,
            Id = page.Id.ToString (),
            Icon = page.Icon,
            Order = page.Order,
            CreatedAt = page.CreatedAt,
            UpdatedAt = page.UpdatedAt,
            Children = children
        };
    }
}
