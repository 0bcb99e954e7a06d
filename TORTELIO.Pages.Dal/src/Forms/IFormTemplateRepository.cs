/*
 * Read-only contract over the form template catalog. It returns the active categories, categories
 * for a given set of ids, active templates with an optional category slug filter, and one active
 * template by id, which may be null.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using TORTELIO.Pages.Dal.Entities;

namespace TORTELIO.Pages.Dal.Forms
{
    /// <summary>
    /// Anonymous form template catalog.
    /// </summary>
    public interface IFormTemplateRepository
    {
        Task<IReadOnlyList<FormTemplateCategoryEntity>> GetActiveCategoriesAsync (CancellationToken cancellationToken = default);
        Task<IReadOnlyList<FormTemplateCategoryEntity>> GetCategoriesAsync (IReadOnlyCollection<Guid> ids, CancellationToken cancellationToken = default);
        /// <summary>Active templates, optional category slug filter.</summary>
        Task<IReadOnlyList<FormTemplateEntity>> GetActiveAsync (string? categorySlug, CancellationToken cancellationToken = default);
        Task<FormTemplateEntity?> GetActiveByIdAsync (Guid id, CancellationToken cancellationToken = default);
    }
}
