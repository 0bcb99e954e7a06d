/*
 * Serves a catalog of page templates and turns a chosen template into real pages. The listing,
 * detail and category calls resolve a language once, read active templates and categories through
 * the repository in _deps, and localize each item. InstantiateAsync checks the parent page and
 * workspace permissions, picks the payload for the requested language and merges caller overrides
 * into the root page. It then inserts the root and, on request, its nested children inside one
 * unit-of-work transaction that is committed only after every insert succeeds. Resolve and its
 * small JSON readers turn loosely typed template JSON into a ResolvedPayload, which
 * CreatePageAsync maps onto a PageEntity.
 */
using System.Globalization;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TORTELIO.Pages.Dal;
using TORTELIO.Pages.Dal.Entities;
using TORTELIO.Pages.Dal.Enums;
using TORTELIO.Pages.Dal.Pages;
using TORTELIO.Pages.Dal.Users;
using TORTELIO.Pages.Dal.Workspaces;
using TORTELIO.Pages.Service.Exceptions;
using TORTELIO.Pages.Service.Impl.Pages;
using TORTELIO.Pages.Service.Pages;
using TORTELIO.Pages.Service.Templates;
using TORTELIO.Pages.Service.Templates.Models;
using TORTELIO.Pages.Service.Workspaces;
namespace TORTELIO.Pages.Service.Impl.Templates;
public sealed class PageTemplateService : IPageTemplateService
{
    /// <summary>
    /// Limit on the depth argument of CreateChildrenAsync; the root's children are at depth 0, so
    /// children arrays at depths 0 through 10 are accepted.
    /// </summary>
    private const int MaxChildTreeDepth = 10;
    /// <summary>
    /// Cap on pages created by one instantiate call, root included; Add throws once the 51st id is
    /// recorded.
    /// </summary>
    private const int MaxPagesPerInstantiate = 50;
    /// <summary>
    /// Payload key holding a nested array of child page payloads, read at every level of the tree.
    /// </summary>
    private const string ChildrenField = "children";
    private readonly PageTemplateServiceDependencies _deps;
    public PageTemplateService(PageTemplateServiceDependencies dependencies) { _deps = dependencies; }

    public async Task<ItemsDto<TemplateCategoryDto>> GetCategoriesAsync(string? lang, string? acceptLanguage, CancellationToken cancellationToken = default)
    {
        var language = TemplateLanguage.Resolve(lang, acceptLanguage);
        var categories = await _deps.Templates.GetActiveCategoriesAsync(cancellationToken).ConfigureAwait(false);
        return new ItemsDto<TemplateCategoryDto> { Items = categories.Select(c => new TemplateCategoryDto { Id = c.Id, Slug = c.Slug, Title = TemplateLanguage.Localize(c.TitleI18n, language), Description = TemplateLanguage.Localize(c.DescriptionI18n, language), SortOrder = c.SortOrder }).ToList() };
    }

    public async Task<TemplatePageDto<FormTemplateListItemDto>> GetTemplatesAsync(string? category, string? query, int? limit, int? offset, string? lang, string? acceptLanguage, CancellationToken cancellationToken = default)
    {
        var language = TemplateLanguage.Resolve(lang, acceptLanguage);
        // Page size is 20 when limit is absent, otherwise clamped to 1..40, so limit 0 gives 1 and
        // limit 100 gives 40; a negative offset becomes 0.
        var size = !limit.HasValue ? 20 : Math.Min(Math.Max(limit.Value, 1), 40);
        var skip = Math.Max(offset ?? 0, 0);
        // A blank category means all active templates; query filtering and paging below happen in
        // memory on the full result.
        var templates = await _deps.Templates.GetActiveAsync(string.IsNullOrWhiteSpace(category) ? null : category, cancellationToken).ConfigureAwait(false);
        var categories = await LoadCategoriesAsync(templates, cancellationToken).ConfigureAwait(false);
        var normalizedQuery = string.IsNullOrWhiteSpace(query) ? null : query!.Trim().ToLower(CultureInfo.InvariantCulture);
        var models = new List<FormTemplateListItemDto>();
        foreach (var t in templates)
        {
            var title = TemplateLanguage.Localize(t.TitleI18n, language);
            var summary = TemplateLanguage.Localize(t.SummaryI18n, language);
            // Case-insensitive substring match on the localized title and summary joined by a
            // space, so a query can span the end of the title and the start of the summary; both
            // sides are lowercased with the invariant culture and compared ordinally.
            if (normalizedQuery is not null && !(title + " " + summary).ToLower(CultureInfo.InvariantCulture).Contains(normalizedQuery, StringComparison.Ordinal)) continue;
            var card = _deps.Assets.ResolveCardImage(t.CardImageUrl);
            models.Add(new FormTemplateListItemDto { Id = t.Id, Slug = t.Slug, Category = CategoryRef(categories, t.CategoryId, language), Title = title, Summary = summary, CardImageUrl = card.Src, CardImage = card, IsFeatured = t.IsFeatured });
        }
        // Both bounds are clamped to the filtered count, so an offset past the end yields an empty
        // page: with 30 matches, offset 50 and size 20 give fromIndex 30 and an empty range, while
        // Total still reports 30.
        var fromIndex = Math.Min(skip, models.Count);
        var untilIndex = Math.Min(fromIndex + size, models.Count);
        return new TemplatePageDto<FormTemplateListItemDto> { Pagination = new TemplatePaginationDto { Limit = size, Offset = skip, Total = models.Count }, Items = models.GetRange(fromIndex, untilIndex - fromIndex) };
    }

    public async Task<PageTemplateDetailDto> GetTemplateAsync(Guid templateId, string? lang, string? acceptLanguage, CancellationToken cancellationToken = default)
    {
        var language = TemplateLanguage.Resolve(lang, acceptLanguage);
        // Only active templates are visible; an inactive or unknown id gives 404.
        var template = await _deps.Templates.GetActiveByIdAsync(templateId, cancellationToken).ConfigureAwait(false) ?? throw new ResponseStatusException(404, "Template not found");
        var categories = await LoadCategoriesAsync(new[] { template }, cancellationToken).ConfigureAwait(false);
        var payload = PayloadFor(template, language);
        // The preview comes from the localized payload's content.html when it is a string; a
        // missing or blank value falls back to the stored PreviewHtml.
        var preview = payload?["content"] is JObject content && content["html"] is JValue { Type: JTokenType.String } html ? html.Value<string>() : null;
        return new PageTemplateDetailDto
        {
            Id = template.Id,
            Slug = template.Slug,
            Category = CategoryRef(categories, template.CategoryId, language),
            Title = TemplateLanguage.Localize(template.TitleI18n, language),
            Summary = TemplateLanguage.Localize(template.SummaryI18n, language),
            PreviewHtml = string.IsNullOrWhiteSpace(preview) ? template.PreviewHtml : preview,
            DefaultPayload = payload
        };
    }

    public async Task<PageTemplateInstantiateResponse> InstantiateAsync(Guid templateId, PageTemplateInstantiateRequest request, long userId, CancellationToken cancellationToken = default)
    {
        if (request is null) throw new ResponseStatusException(400, "Request body is required");
        var template = await _deps.Templates.GetActiveByIdAsync(templateId, cancellationToken).ConfigureAwait(false) ?? throw new ResponseStatusException(404, "Template not found");
        // The parent is resolved first because the workspace choice and the access check depend on
        // it.
        var parent = await ResolveParentAsync(request.ParentId, cancellationToken).ConfigureAwait(false);
        var workspaceId = await ResolveWorkspaceAsync(request.WorkspaceId, parent, userId, cancellationToken).ConfigureAwait(false);
        var payload = PayloadFor(template, request.Lang);
        // A payload that is absent or has no properties cannot produce a page, so instantiation
        // stops before any transaction is opened.
        if (payload is null || !payload.HasValues) throw new ResponseStatusException(400, "Template payload is empty");
        // Overrides apply only to the root page; children are resolved later without them.
        var rootPayload = Resolve(payload, request.Overrides);
        var created = new List<Guid>();
        // All inserts and snapshots run inside this transaction; an exception from any step,
        // including the page limit in Add, leaves CommitAsync unreached.
        await using var transaction = await _deps.UnitOfWork.BeginAsync(cancellationToken).ConfigureAwait(false);
        var root = await CreatePageAsync(rootPayload, workspaceId, parent, userId, template.Slug, cancellationToken).ConfigureAwait(false);
        Add(created, root.Id);
        // Children are read from the raw language payload, not from rootPayload, and are created
        // only when the flag is explicitly true; null counts as false.
        if (request.InstantiateChildren == true) await CreateChildrenAsync(payload[ChildrenField], root, workspaceId, userId, template.Slug, 0, created, cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        // CreatedPageIds lists the root first, then the children in depth-first order.
        return new PageTemplateInstantiateResponse { PageId = root.Id, TemplateId = template.Id, TemplateSlug = template.Slug, CreatedAt = PageService.UtcIso(root.CreatedAt), CreatedCount = created.Count, CreatedPageIds = created.ToList() };
    }

    /// <summary>
    /// Chooses the language variant of the template payload. The code is lowercased and cut at the
    /// first '-' or '_', so "en-US" and "pt_BR" become "en" and "pt"; blank input means "ru".
    /// Lookup falls back from that code to the "ru" entry and then to the untranslated PagePayload,
    /// and the same fallback applies when an entry exists but is not an object.
    /// </summary>
    internal static JObject? PayloadFor(PageTemplateEntity template, string? lang)
    {
        if (template.PagePayloadI18n is not null && template.PagePayloadI18n.HasValues)
        {
            var code = string.IsNullOrWhiteSpace(lang) ? "ru" : lang!.Trim().ToLower(CultureInfo.InvariantCulture);
            var dash = code.IndexOf('-', StringComparison.Ordinal);
            if (dash < 0) dash = code.IndexOf('_', StringComparison.Ordinal);
            if (dash > 0) code = code[..dash];
            return template.PagePayloadI18n[code] as JObject ?? template.PagePayloadI18n["ru"] as JObject ?? template.PagePayload;
        }
        return template.PagePayload;
    }

    /// <summary>
    /// Records an id and checks MaxPagesPerInstantiate after the fact; the page is already
    /// inserted, so the exception relies on skipping CommitAsync to keep it uncommitted.
    /// </summary>
    private static void Add(List<Guid> created, Guid id) { created.Add(id); if (created.Count > MaxPagesPerInstantiate) throw new ResponseStatusException(400, "Template instantiate pages limit exceeded"); }

    private async Task<PageEntity> CreatePageAsync(ResolvedPayload payload, Guid workspaceId, PageEntity? parent, long userId, string templateSlug, CancellationToken cancellationToken)
    {
        var now = DateTime.Now;
        // New pages copy the parent's IsPublic flag, are private at the workspace root, start with
        // Order 0 and no Path, and get a reference built from the resolved title.
        var page = new PageEntity { Id = Guid.NewGuid(), Title = payload.Title, Icon = payload.Icon, CoverPictureUrl = payload.CoverUrl, VerticalPosition = payload.CoverVerticalPosition, Content = payload.Content, Font = payload.Font, SmallText = payload.SmallText, FullWidth = payload.FullWidth, Lock = payload.Lock, Path = null, WorkspaceId = workspaceId, CreatedAt = now, UpdatedAt = now, Reference = PageService.NewReference(payload.Title), Order = 0, IsCrypted = false, ParentPageId = parent?.Id, IsPublic = parent?.IsPublic ?? false };
        await _deps.Pages.InsertAsync(page, cancellationToken).ConfigureAwait(false);
        // Every created page gets an initial version snapshot whose comment names the template
        // slug.
        await _deps.Snapshots.SnapshotAsync(new PageSnapshotRequest { PageId = page.Id, UserId = userId, Comment = "Created from template " + templateSlug }, cancellationToken).ConfigureAwait(false);
        // The in-memory flag is updated too, so later siblings under the same parent entity skip
        // the repeated SetHasChildrenAsync call.
        if (parent is not null && !parent.HasChildren) { await _deps.Pages.SetHasChildrenAsync(parent.Id, true, cancellationToken).ConfigureAwait(false); parent.HasChildren = true; }
        return page;
    }

    /// <summary>
    /// Creates a children array depth-first: each child is inserted and counted, then its own
    /// children array is processed at depth + 1 before the next sibling.
    /// </summary>
    private async Task CreateChildrenAsync(JToken? rawChildren, PageEntity parent, Guid workspaceId, long userId, string templateSlug, int depth, List<Guid> created, CancellationToken cancellationToken)
    {
        // Missing or null children end the recursion before the depth check, so a page whose own
        // children field is absent never trips the depth limit.
        if (rawChildren is null || rawChildren.Type == JTokenType.Null) return;
        if (depth > MaxChildTreeDepth) throw new ResponseStatusException(400, "Template children depth exceeds limit");
        if (rawChildren is not JArray array) throw new ResponseStatusException(400, "children must be an array");
        // Every item is checked to be an object before any sibling is created, so a bad entry
        // fails before that array inserts anything.
        var children = new List<JObject>(); foreach (var item in array) children.Add(item as JObject ?? throw new ResponseStatusException(400, "children items must be objects"));
        foreach (var childPayload in children)
        {
            var child = await CreatePageAsync(Resolve(childPayload, null), workspaceId, parent, userId, templateSlug, cancellationToken).ConfigureAwait(false);
            Add(created, child.Id);
            await CreateChildrenAsync(childPayload[ChildrenField], child, workspaceId, userId, templateSlug, depth + 1, created, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task<PageEntity?> ResolveParentAsync(string? parentRaw, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(parentRaw)) return null;
        // parentRaw must be a Guid string; a well-formed id with no page gives 404.
        var parent = await _deps.Pages.GetByIdAsync(Guid.Parse(parentRaw), cancellationToken).ConfigureAwait(false) ?? throw new ResponseStatusException(404, "Parent page not found");
        // Both soft-delete markers are checked; either one blocks creation with 409.
        if (parent.DeletedAt.HasValue || parent.IsDeleted) throw new ResponseStatusException(409, "Cannot create under deleted parent");
        // Uses the access service's effective archive check and raises a dedicated exception type
        // instead of a status code.
        if (await _deps.Access.IsArchivedEffectiveAsync(parent.Id, cancellationToken).ConfigureAwait(false)) throw new ArchivedPageOperationException("Cannot create under archived parent");
        return parent;
    }

    private async Task<Guid> ResolveWorkspaceAsync(string? workspaceRaw, PageEntity? parent, long userId, CancellationToken cancellationToken)
    {
        // With a parent, the workspace always comes from the parent; an explicit workspaceId is
        // only checked for agreement.
        if (parent is not null)
        {
            if (parent.WorkspaceId is null) throw new ResponseStatusException(400, "Workspace is missing");
            var parentWorkspace = parent.WorkspaceId.Value;
            // The comparison is against Guid.ToString(), which is lowercase with hyphens, so the
            // request text must match that form exactly.
            if (!string.IsNullOrWhiteSpace(workspaceRaw) && parentWorkspace.ToString() != workspaceRaw) throw new ResponseStatusException(400, "Parent and workspace mismatch");
            var access = await _deps.Access.GetEffectiveAccessAsync(parent.Id, userId, cancellationToken).ConfigureAwait(false);
            // Only EDIT or FULL effective access on the parent allows adding children.
            if (access is not (PageAccess.EDIT or PageAccess.FULL)) throw new ResponseStatusException(403, "EDIT (or FULL) access to parent is required to create children");
            return parentWorkspace;
        }
        if (string.IsNullOrWhiteSpace(workspaceRaw)) throw new ResponseStatusException(400, "workspaceId is required when parentId is null");
        var workspace = await _deps.Workspaces.GetByIdAsync(Guid.Parse(workspaceRaw), cancellationToken).ConfigureAwait(false) ?? throw new ResponseStatusException(404, "Workspace not found");
        var user = await _deps.Users.GetByIdAsync(userId, cancellationToken).ConfigureAwait(false);
        var role = await _deps.WorkspaceRoles.GetRoleAsync(userId, workspace.Id, cancellationToken).ConfigureAwait(false);
        // At the workspace root the user must exist and hold the owner or participant role in that
        // workspace; any other role, or none, gives 403.
        if (user is null || (role != "ROLE_OWNER" && role != "ROLE_PARTICIPANT")) throw new ResponseStatusException(403, "You do not have permission to modify this page");
        return workspace.Id;
    }

    /// <summary>
    /// Reads the title, icon, cover, page settings and content from one page payload, then lays
    /// override values on top. A blank title falls back to "Untitled", and an override title
    /// replaces it only if it has non-whitespace text. A non-null icon, URL or font override
    /// replaces the value even when empty. Content must have at least one property and is passed
    /// through ContentSanitizer.
    /// </summary>
    private static ResolvedPayload Resolve(JObject payload, PageTemplateOverrides? overrides)
    {
        var title = StringOrNull(payload["title"]); if (string.IsNullOrWhiteSpace(title)) title = "Untitled";
        string? icon = StringOrNull(payload["icon"]);
        var cover = Map(payload["coverPicture"]); string? coverUrl = StringOrNull(cover["url"]); int? cover_=IntOrNull(cover["verticalPosition"]);
        var settings = Map(payload["pageSettings"]); string? font = StringOrNull(settings["font"]); bool smallText = Bool(settings["smallText"]), fullWidth = Bool(settings["fullWidth"]), lockValue = Bool(settings["lock"]);
        var content = Map(payload["content"]); if (!content.HasValues) throw new ResponseStatusException(400, "Template content is empty");
        if (overrides is not null)
        {
            if (!string.IsNullOrWhiteSpace(overrides.Title)) title = overrides.Title;
            if (overrides.Icon is not null) icon = overrides.Icon;
            if (overrides.CoverPicture?.Url is not null) coverUrl = overrides.CoverPicture.Url;
            if (overrides.CoverPicture?.VerticalPosition.HasValue == true) cover_ = overrides.CoverPicture.VerticalPosition;
            if (overrides.PageSettings?.Font is not null) font = overrides.PageSettings.Font;
            if (overrides.PageSettings?.SmallText.HasValue == true) smallText = overrides.PageSettings.SmallText.Value;
            if (overrides.PageSettings?.FullWidth.HasValue == true) fullWidth = overrides.PageSettings.FullWidth.Value;
            if (overrides.PageSettings?.Lock.HasValue == true) lockValue = overrides.PageSettings.Lock.Value;
        }
        return new ResolvedPayload { Title = title, Icon = icon, CoverUrl = coverUrl, CoverVerticalPosition = cover_, Font = font, SmallText = smallText, FullWidth = fullWidth, Lock = lockValue, Content = ContentSanitizer.SanitizeContent(content) };
    }

    /// <summary>
    /// Null or missing gives an empty object; an object is deep-cloned so changes to the result do
    /// not reach the template's JSON; any other token type throws ArgumentException.
    /// </summary>
    private static JObject Map(JToken? raw) => raw is null || raw.Type == JTokenType.Null ? new JObject() : raw is JObject map ? (JObject)map.DeepClone() : throw new ArgumentException("Template payload field must be an object");
    /// <summary>
    /// Strings pass through; booleans become lowercase "true" or "false"; other scalars use
    /// invariant formatting, so 1.5 stays "1.5"; arrays and objects become compact JSON.
    /// </summary>
    private static string? StringOrNull(JToken? value) => value?.Type switch { JTokenType.String => value.Value<string>(), JTokenType.Boolean => value.Value<bool>() ? "true" : "false", null or JTokenType.Null => null, _ => value is JValue jsonValue ? Convert.ToString(jsonValue.Value, CultureInfo.InvariantCulture) : value.ToString(Formatting.None) };
    /// <summary>
    /// Floats truncate toward zero, so 12.7 gives 12; other tokens are parsed from their string
    /// form with only an optional leading sign, so "+5" gives 5 while " 5" or "5.0" give null.
    /// </summary>
    private static int? IntOrNull(JToken? value) => value?.Type switch { JTokenType.Integer => (int)value.Value<long>(), JTokenType.Float => (int)value.Value<double>(), _ => int.TryParse(StringOrNull(value), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var parsed) ? parsed : (int?)null };
    /// <summary>
    /// Only a JSON true or the text "true" in any case counts as true; "1" or "yes" give false.
    /// </summary>
    private static bool Bool(JToken? value) => value?.Type switch { JTokenType.Boolean => value.Value<bool>(), null or JTokenType.Null => false, _ => string.Equals(StringOrNull(value), "true", StringComparison.OrdinalIgnoreCase) };
    /// <summary>
    /// Loads each distinct category once and skips the repository call when there are no templates.
    /// </summary>
    private async Task<IReadOnlyDictionary<Guid, PageTemplateCategoryEntity>> LoadCategoriesAsync(IEnumerable<PageTemplateEntity> templates, CancellationToken cancellationToken) { var ids = templates.Select(t=>t.CategoryId).Distinct().ToList(); return ids.Count == 0 ? new Dictionary<Guid,PageTemplateCategoryEntity>() : (await _deps.Templates.GetCategoriesAsync(ids, cancellationToken).ConfigureAwait(false)).ToDictionary(c=>c.Id); }
    private static TemplateCategoryRefDto CategoryRef(IReadOnlyDictionary<Guid, PageTemplateCategoryEntity> categories, Guid categoryId, string language) => categories.TryGetValue(categoryId, out var c) ? new TemplateCategoryRefDto { Id = c.Id, Slug = c.Slug, Title = TemplateLanguage.Localize(c.TitleI18n, language) } : null!;
    /// <summary>
    /// Fully merged values for one page, produced by Resolve and copied field by field into the new
    /// PageEntity.
    /// </summary>
    private sealed class ResolvedPayload { public string Title { get; init; } = null!; public string? Icon { get; init; } public string? CoverUrl { get; init; } public int? CoverVerticalPosition { get; init; } public string? Font { get; init; } public bool SmallText { get; init; } public bool FullWidth { get; init; } public bool Lock { get; init; } public JObject Content { get; init; } = null!; }
}
