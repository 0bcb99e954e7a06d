/*
 * Template category with a SortOrder. TemplateCategoryRefDto is the slimmer form with only id,
 * slug and title.
 */
using System;

namespace TORTELIO.Pages.Service.Templates.Models;

public sealed class TemplateCategoryDto
{
    public Guid Id { get; init; }

    public string Slug { get; init; }

    public string Title { get; init; }

    public string Description { get; init; }

    public int SortOrder { get; init; }
}
