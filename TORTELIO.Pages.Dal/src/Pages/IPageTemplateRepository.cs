using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TORTELIO.Pages.Dal.Entities;

namespace TORTELIO.Pages.Dal.Pages;

/// <summary>Page template categories and templates.</summary>
public interface IPageTemplateRepository
{
    /// <summary>Active template categories, sort-ordered.</summary>
    Task<IReadOnlyList<PageTemplateCategoryEntity>> GetActiveCategoriesAsync (CancellationToken cancellationToken = default);

    /// <summary>Categories by primary key in one round trip (active filter is caller-side).</summary>
    Task<IReadOnlyList<PageTemplateCategoryEntity>> GetCategoriesAsync (IReadOnlyCollection<Guid> ids, CancellationToken cancellationToken = default);

    /// <summary>Active templates joined to their (active) category, optionally filtered by category slug.</summary>
    Task<IReadOnlyList<PageTemplateEntity>> GetActiveAsync (string? categorySlug, CancellationToken cancellationToken = default);

    /// <summary>The active template with the given id, or <c>null</c>.</summary>
    Task<PageTemplateEntity?> GetActiveByIdAsync (Guid id, CancellationToken cancellationToken = default);
}
