/*
 * Trashed-page listing: pagination metadata plus items that carry only identity, title, icon,
 * deletion time and parent.
 */
using System;
using System.Collections.Generic;

namespace TORTELIO.Pages.Service.Pages.Models;

public sealed class PageTrashDto
{
    public PageTrashPaginationDto Pagination { get; init; }

    public IReadOnlyList<PageTrashItemDto> Pages { get; init; }
}

public sealed class PageTrashPaginationDto
{
    /// <summary>
    /// Carries both an offset and a page number, plus the total item count and total page count.
    /// </summary>
    public int Offset { get; init; }
    public int Page { get; init; }
    public int Limit { get; init; }
    public long Total { get; init; }
    public int TotalPages { get; init; }
}

public sealed class PageTrashItemDto
{
    public string Id { get; init; }
    public string Title { get; init; }
    public string Icon { get; init; }
    public DateTime? DeletedAt { get; init; }
    public Guid? ParentId { get; init; }
}
