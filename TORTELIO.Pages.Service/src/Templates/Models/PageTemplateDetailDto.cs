/*
 * Full page template: a PreviewHtml string plus a DefaultPayload kept as a raw JObject, so its
 * shape stays open.
 */
using System;

using Newtonsoft.Json.Linq;

namespace TORTELIO.Pages.Service.Templates.Models;

public sealed class PageTemplateDetailDto
{
    public Guid Id { get; init; }

    public string Slug { get; init; }

    public TemplateCategoryRefDto Category { get; init; }

    public string Title { get; init; }

    public string Summary { get; init; }

    public string PreviewHtml { get; init; }

    public JObject DefaultPayload { get; init; }
}
