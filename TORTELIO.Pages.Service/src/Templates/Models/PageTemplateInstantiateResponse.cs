using System;
using System.Collections.Generic;

namespace TORTELIO.Pages.Service.Templates.Models;

/// <summary>
/// Response body returned by the public template instantiate endpoint.
/// </summary>
public sealed class PageTemplateInstantiateResponse
{
    /// <summary>
    /// Single-page results still report CreatedCount and CreatedPageIds.
    /// </summary>
    public Guid PageId { get; init; }
    public Guid TemplateId { get; init; }
    public string TemplateSlug { get; init; }
    public string CreatedAt { get; init; }
    public int CreatedCount { get; init; }
    /// <summary>
    /// Expected to hold CreatedCount entries, for example 3 ids when 3 pages are created.
    /// </summary>
    public IReadOnlyList<Guid> CreatedPageIds { get; init; }
}
