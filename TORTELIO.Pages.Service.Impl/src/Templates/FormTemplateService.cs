/*
 * Exposes form templates to clients and turns a chosen template into a new form. Reads go through
 * the template repository: categories and titles are localized with TemplateLanguage, card and
 * preview images are resolved through the asset resolver, and list results are paged in memory.
 * Instantiation picks one language payload with PayloadFor and checks and converts its JSON fields
 * and settings into a CreateFormRequest. It then hands that request to the form service and
 * reports the created form's id and UTC creation time.
 */
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TORTELIO.Pages.Dal.Entities;
using TORTELIO.Pages.Dal.Forms;
using TORTELIO.Pages.Service.Exceptions;
using TORTELIO.Pages.Service.Forms;
using TORTELIO.Pages.Service.Forms.Models;
using TORTELIO.Pages.Service.Templates;
using TORTELIO.Pages.Service.Templates.Models;

namespace TORTELIO.Pages.Service.Impl.Templates;

public sealed class FormTemplateService : Service.Templates.IFormTemplateService
{
    /// <summary>
    /// Repository for templates and categories, read by every public method.
    /// </summary>
    private readonly IFormTemplateRepository _templates;
    private readonly ITemplateAssetResolver _assets;
    private readonly Service.Forms.IFormService _forms;

    public FormTemplateService(IFormTemplateRepository templates, ITemplateAssetResolver assets, Service.Forms.IFormService forms)
    {
        _templates = templates;
        _assets = assets;
        _forms = forms;
    }

    /// <summary>
    /// Returns active categories in repository order, with title and description localized to the
    /// language resolved from lang and acceptLanguage.
    /// </summary>
    public async Task<ItemsDto<TemplateCategoryDto>> GetCategoriesAsync(string? lang, string? acceptLanguage, CancellationToken cancellationToken = default)
    {
        var language = TemplateLanguage.Resolve(lang, acceptLanguage);
        var categories = await _templates.GetActiveCategoriesAsync(cancellationToken).ConfigureAwait(false);
        return new ItemsDto<TemplateCategoryDto>
        {
            Items = categories.Select(c => new TemplateCategoryDto
            {
                Id = c.Id,
                Slug = c.Slug,
                Title = TemplateLanguage.Localize(c.TitleI18n, language),
                Description = TemplateLanguage.Localize(c.DescriptionI18n, language),
                SortOrder = c.SortOrder
            }).ToList()
        };
    }

    public async Task<TemplatePageDto<FormTemplateListItemDto>> GetTemplatesAsync(string? category, string? query, int? limit, int? offset, string? lang, string? acceptLanguage, CancellationToken cancellationToken = default)
    {
        var language = TemplateLanguage.Resolve(lang, acceptLanguage);
        // Page size is clamped to 1..40 and defaults to 20, so limit 0 gives 1, limit 100 gives 40
        // and no limit gives 20; a negative offset becomes 0.
        var size = limit.HasValue ? Math.Min(Math.Max(limit.Value, 1), 40) : 20;
        var skip = Math.Max(offset ?? 0, 0);
        // A blank category is passed to the repository as null.
        var templates = await _templates.GetActiveAsync(string.IsNullOrWhiteSpace(category) ? null : category, cancellationToken).ConfigureAwait(false);
        // Categories are looked up once for all active templates before the text filter, so each
        // list item needs only a dictionary lookup.
        var categories = await LoadCategoriesAsync(templates, cancellationToken).ConfigureAwait(false);
        var q = string.IsNullOrWhiteSpace(query) ? null : query.Trim().ToLower(CultureInfo.InvariantCulture);
        var filtered = new List<FormTemplateListItemDto>();
        foreach (var t in templates)
        {
            var title = TemplateLanguage.Localize(t.TitleI18n, language);
            var summary = TemplateLanguage.Localize(t.SummaryI18n, language);
            // Matching is a lowercase ordinal substring test on the localized title and summary
            // joined by a space, so a query such as "order form" can match across that boundary.
            if (q is not null && !(title + " " + summary).ToLower(CultureInfo.InvariantCulture).Contains(q, StringComparison.Ordinal)) continue;
            var image = _assets.ResolveCardImage(t.CardImageUrl);
            // CardImageUrl repeats the resolved Src so clients that read only the URL still get
            // the resolved image.
            filtered.Add(new FormTemplateListItemDto { Id = t.Id, Slug = t.Slug, Category = CategoryRef(categories, t.CategoryId, language), Title = title, Summary = summary, CardImageUrl = image.Src, CardImage = image, IsFeatured = t.IsFeatured });
        }
        // Paging runs after filtering and Total counts all matches. With 30 matches and offset 50,
        // first and end are both 30, giving an empty page with Total 30.
        var first = Math.Min(skip, filtered.Count);
        var end = Math.Min(first + size, filtered.Count);
        return new TemplatePageDto<FormTemplateListItemDto> { Pagination = new TemplatePaginationDto { Limit = size, Offset = skip, Total = filtered.Count }, Items = filtered.GetRange(first, end - first) };
    }

    public async Task<FormTemplateDetailDto> GetTemplateAsync(Guid templateId, string? lang, string? acceptLanguage, CancellationToken cancellationToken = default)
    {
        var language = TemplateLanguage.Resolve(lang, acceptLanguage);
        var template = await _templates.GetActiveByIdAsync(templateId, cancellationToken).ConfigureAwait(false) ?? throw new ResponseStatusException(404, "Template not found");
        var categories = await LoadCategoriesAsync(new[] { template }, cancellationToken).ConfigureAwait(false);
        var payload = PayloadFor(template, language);
        // The preview comes from the payload's uiConfig when that is an object, and otherwise from
        // the template's own PreviewUiConfig.
        var preview = (payload?["uiConfig"] as JObject) ?? template.PreviewUiConfig;
        // A missing or empty preview becomes an empty object. Otherwise RewritePreviewAssets gets
        // a JObject and returns a new JObject, so the cast holds.
        return new FormTemplateDetailDto { Id = template.Id, Slug = template.Slug, Category = CategoryRef(categories, template.CategoryId, language), Title = TemplateLanguage.Localize(template.TitleI18n, language), Summary = TemplateLanguage.Localize(template.SummaryI18n, language), CardImageUrl = template.CardImageUrl, IsFeatured = template.IsFeatured, PreviewUiConfig = (preview is null || !preview.HasValues) ? new JObject() : (JObject)RewritePreviewAssets(preview)!, DefaultPayload = payload };
    }

    public async Task<FormTemplateInstantiateResponse> InstantiateAsync(Guid templateId, FormTemplateInstantiateRequest request, long userId, CancellationToken cancellationToken = default)
    {
        if (request is null) throw new ResponseStatusException(400, "Request body is required");
        var template = await _templates.GetActiveByIdAsync(templateId, cancellationToken).ConfigureAwait(false) ?? throw new ResponseStatusException(404, "Template not found");
        // The payload language comes straight from request.Lang rather than from
        // TemplateLanguage.Resolve; PayloadFor normalizes it itself.
        var payload = PayloadFor(template, request.Lang);
        if (payload is null || !payload.HasValues) throw new ResponseStatusException(400, "Template payload is empty");
        // Absent or null settings become an empty object, so every setting below reads as null;
        // any other non-object value is rejected with 400.
        var settings = payload["settings"] switch { null or { Type: JTokenType.Null } => new JObject(), JObject p => p, _ => throw new ResponseStatusException(400, "Template settings are invalid") };
        var create = new CreateFormRequest
        {
            WorkspaceId = request.WorkspaceId,
            Name = ResolveName(payload, request.Overrides),
            Icon = request.Overrides?.Icon ?? StringOrNull(payload["icon"]),
            EditorConfig = JsonString(payload, "editorConfig"),
            UiConfig = UiConfig(payload),
            TimeLimitEnabled = Bool(settings["timeLimitEnabled"]),
            TimeLimitSeconds = Int(settings["timeLimitSeconds"]),
            PublicLang = StringOrNull(settings["publicLang"]),
            AuthRequired = Bool(settings["authRequired"]),
            SingleSubmissionOnly = Bool(settings["singleSubmissionOnly"])
        };
        var form = await _forms.CreateAsync(create, userId, cancellationToken).ConfigureAwait(false);
        // A missing CreatedAt falls back to the current local time. The value is treated as local
        // time, converted to UTC and formatted with milliseconds and a literal Z, for example
        // "2024-01-05T09:30:00.000Z".
        var createdAt = DateTime.SpecifyKind(form.CreatedAt ?? DateTime.Now, DateTimeKind.Local).ToUniversalTime();
        return new FormTemplateInstantiateResponse { FormId = form.Id, TemplateId = template.Id, TemplateSlug = template.Slug, CreatedAt = createdAt.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture) };
    }

    /// <summary>
    /// Payload selection: with no per-language payloads it returns the plain FormPayload. Otherwise
    /// the language is trimmed and lowercased, and a blank language becomes "ru".
    /// </summary>
    internal static JObject? PayloadFor(FormTemplateEntity template, string? lang)
    {
        if (template.FormPayloadI18n is null || !template.FormPayloadI18n.HasValues) return template.FormPayload;
        var normalized = string.IsNullOrWhiteSpace(lang) ? "ru" : lang.Trim().ToLower(CultureInfo.InvariantCulture);
        var separator = normalized.IndexOf('-', StringComparison.Ordinal);
        if (separator < 0) separator = normalized.IndexOf('_', StringComparison.Ordinal);
        // Only the part before the first '-' or '_' is kept, so "en-US" and "pt_BR" become "en"
        // and "pt". A separator at position 0 is left in place.
        if (separator > 0) normalized = normalized[..separator];
        // Falls back from the requested language to "ru" and then to FormPayload when an entry is
        // missing or is not an object.
        return template.FormPayloadI18n[normalized] as JObject ?? template.FormPayloadI18n["ru"] as JObject ?? template.FormPayload;
    }

    private async Task<IReadOnlyDictionary<Guid, FormTemplateCategoryEntity>> LoadCategoriesAsync(IEnumerable<FormTemplateEntity> templates, CancellationToken cancellationToken)
    {
        var ids = templates.Select(t => t.CategoryId).Distinct().ToList();
        // With no templates the repository is not called.
        if (ids.Count == 0) return new Dictionary<Guid, FormTemplateCategoryEntity>();
        return (await _templates.GetCategoriesAsync(ids, cancellationToken).ConfigureAwait(false)).ToDictionary(c => c.Id);
    }

    /// <summary>
    /// Returns null when the template's category was not loaded.
    /// </summary>
    private static TemplateCategoryRefDto? CategoryRef(IReadOnlyDictionary<Guid, FormTemplateCategoryEntity> categories, Guid categoryId, string language)
        => categories.TryGetValue(categoryId, out var c) ? new TemplateCategoryRefDto { Id = c.Id, Slug = c.Slug, Title = TemplateLanguage.Localize(c.TitleI18n, language) } : null;

    /// <summary>
    /// Copies a token tree rather than editing it: objects are rebuilt by RewriteObject, arrays
    /// element by element, and any other value is deep-cloned, so the entity's JSON is left
    /// unchanged.
    /// </summary>
    private JToken? RewritePreviewAssets(JToken? value) => value switch
    {
        JObject obj => RewriteObject(obj),
        JArray arr => new JArray(arr.Select(RewritePreviewAssets)),
        _ => value?.DeepClone()
    };

    private JObject RewriteObject(JObject source)
    {
        var target = new JObject();
        foreach (var property in source.Properties())
        {
            // A string "image" property is replaced by its resolved Src, and a sibling
            // "imageAsset" object carries the full asset data. Properties are copied in order, so
            // an "imageAsset" from the source that comes after "image" replaces the generated one.
            if (property.Name == "image" && property.Value.Type == JTokenType.String)
            {
                var image = _assets.ResolvePreviewImage(property.Value.Value<string>());
                target[property.Name] = image.Src;
                target["imageAsset"] = new JObject
                {
                    ["src"] = image.Src,
                    ["src2x"] = image.Src2x,
                    ["width"] = image.Width,
                    ["height"] = image.Height,
                    ["contentType"] = image.ContentType
                };
            }
            else
            {
                // Non-string "image" values and all other properties are copied through the same
                // recursion.
                target[property.Name] = RewritePreviewAssets(property.Value);
            }
        }

        return target;
    }

    /// <summary>
    /// A non-blank override name wins after trimming; otherwise the payload name is used, then
    /// "Untitled", so the result is never null.
    /// </summary>
    private static string? ResolveName(JObject payload, FormTemplateOverrides? overrides)
    {
        if (!string.IsNullOrWhiteSpace(overrides?.Name)) return overrides!.Name!.Trim();
        return StringOrNull(payload["name"]) ?? "Untitled";
    }

    private static string JsonString(JObject payload, string field)
    {
        // An absent field and a JSON null both give "missing". A string must be non-blank and is
        // returned as is; objects and arrays are serialized compactly; numbers and booleans are
        // rejected.
        var value = payload[field] ?? throw new ResponseStatusException(400, $"Template {field} is missing");
        return value.Type switch
        {
            JTokenType.String => value.Value<string>() is { } s && !string.IsNullOrWhiteSpace(s) ? s : throw new ResponseStatusException(400, $"Template {field} is empty"),
            JTokenType.Null => throw new ResponseStatusException(400, $"Template {field} is missing"),
            JTokenType.Object or JTokenType.Array => value.ToString(Formatting.None),
            _ => throw new ResponseStatusException(400, $"Template {field} has unsupported type")
        };
    }

    private static string UiConfig(JObject payload)
    {
        // A uiConfig key that is present, even with a null value, is handled by JsonString;
        // previewUiConfig is used only when the key is absent and must be a non-empty object.
        if (payload.ContainsKey("uiConfig")) return JsonString(payload, "uiConfig");
        var preview = payload["previewUiConfig"] as JObject;
        if (preview is null || !preview.HasValues) throw new ResponseStatusException(400, "Template uiConfig is missing");
        return preview.ToString(Formatting.None);
    }

    private static string? StringOrNull(JToken? value)
    {
        // Booleans become "true"/"false" and other non-strings become compact JSON, so 5 gives
        // "5"; a blank result is returned as null.
        var text = value switch
        {
            null or { Type: JTokenType.Null } => null,
            { Type: JTokenType.String } => value.Value<string>(),
            { Type: JTokenType.Boolean } => value.Value<bool>() ? "true" : "false",
            _ => value.ToString(Formatting.None)
        };
        return string.IsNullOrWhiteSpace(text) ? null : text;
    }

    /// <summary>
    /// Accepts JSON booleans and the strings "true"/"false" in any case; "yes", numbers or objects
    /// get a 400.
    /// </summary>
    private static bool? Bool(JToken? value) => value switch
    {
        null or { Type: JTokenType.Null } => null,
        { Type: JTokenType.Boolean } => value.Value<bool>(),
        { Type: JTokenType.String } when string.Equals(value.Value<string>(), "true", StringComparison.OrdinalIgnoreCase) => true,
        { Type: JTokenType.String } when string.Equals(value.Value<string>(), "false", StringComparison.OrdinalIgnoreCase) => false,
        _ => throw new ResponseStatusException(400, "Template boolean setting has invalid type")
    };

    /// <summary>
    /// Integers are narrowed from long; floats are cast, which truncates toward zero (2.9 gives 2);
    /// strings are trimmed and parsed with the invariant culture, so " 30 " gives 30. Blank or
    /// non-numeric strings get a 400.
    /// </summary>
    private static int? Int(JToken? value) => value switch
    {
        null or { Type: JTokenType.Null } => null,
        { Type: JTokenType.Integer } => (int)value.Value<long>(),
        { Type: JTokenType.Float } => (int)value.Value<double>(),
        { Type: JTokenType.String } when !string.IsNullOrWhiteSpace(value.Value<string>()) && int.TryParse(value.Value<string>()!.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var intValue) => intValue,
        _ => throw new ResponseStatusException(400, "Template integer setting has invalid type")
    };
}
