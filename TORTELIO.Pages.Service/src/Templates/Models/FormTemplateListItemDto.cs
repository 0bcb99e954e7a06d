/*
 * Form template card used in listings. IsFeatured serializes as "featured".
 */
using System;

using Newtonsoft.Json;

namespace TORTELIO.Pages.Service.Templates.Models;

public sealed class FormTemplateListItemDto
{
    public Guid Id { get; init; }

    public string Slug { get; init; }

    public TemplateCategoryRefDto Category { get; init; }

    public string Title { get; init; }

    public string Summary { get; init; }

    /// <summary>
    /// Carries both a single image URL and a structured CardImage with sizes and a placeholder.
    /// </summary>
    public string CardImageUrl { get; init; }

    public TemplateCardImageDto CardImage { get; init; }

    [JsonProperty ("featured")]
    public bool IsFeatured { get; init; }
}
