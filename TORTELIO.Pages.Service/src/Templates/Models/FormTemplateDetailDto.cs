/*
 * Full form template: the list-card fields plus PreviewUiConfig and DefaultPayload. IsFeatured is
 * written under the JSON key "featured".
 */
using System;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TORTELIO.Pages.Service.Templates.Models;

public sealed class FormTemplateDetailDto
{
    public Guid Id { get; init; }

    public string Slug { get; init; }

    public TemplateCategoryRefDto Category { get; init; }

    public string Title { get; init; }

    public string Summary { get; init; }

    public string CardImageUrl { get; init; }

    [JsonProperty ("featured")]
    public bool IsFeatured { get; init; }

    /// <summary>
    /// Kept as JObject, so this type does not fix their inner shape.
    /// </summary>
    public JObject PreviewUiConfig { get; init; }

    public JObject DefaultPayload { get; init; }
}
