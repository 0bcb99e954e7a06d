/*
 * Generic paged list: TemplatePaginationDto metadata plus the items of that page.
 */
using System.Collections.Generic;

namespace TORTELIO.Pages.Service.Templates.Models;

public sealed class TemplatePageDto<T>
{
    public TemplatePaginationDto Pagination { get; init; }

    public IReadOnlyList<T> Items { get; init; }
}
