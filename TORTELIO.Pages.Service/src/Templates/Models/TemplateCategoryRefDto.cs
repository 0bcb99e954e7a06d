/*
 * Category reference embedded in template list and detail items.
 */
using System;

namespace TORTELIO.Pages.Service.Templates.Models;

public sealed class TemplateCategoryRefDto
{
    public Guid Id { get; init; }

    public string Slug { get; init; }

    public string Title { get; init; }
}
