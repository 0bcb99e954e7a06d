/*
 * One slice of search results. Pagination gives Total, Limit and Offset, and Pages holds the items
 * in that slice.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json;

namespace TORTELIO.Pages.Service.Pages.Models;

public sealed class PageSearchResultDto
{
    public PageSearchPaginationDto Pagination { get; init; }

    public IReadOnlyList<PageSearchItemDto> Pages { get; init; }
}

public sealed class PageSearchPaginationDto
{
    public long Total { get; init; }

    public int Limit { get; init; }

    public int Offset { get; init; }
}

public sealed class PageSearchItemDto
{
    public string Id { get; init; }

    public string Reference { get; init; }

    public string Path { get; init; }

    public string Icon { get; init; }

    public string Title { get; init; }

    /// <summary>
    /// Unlike PageDetailsDto, the timestamps here are nullable DateTime values rather than strings.
    /// </summary>
    public DateTime? CreatedAt { get; init; }

    public IReadOnlyList<string> Favorite { get; init; }

    public DateTime? UpdatedAt { get; init; }

    /// <summary>
    /// A plain int, so it defaults to 0 when not set.
    /// </summary>
    public int Order { get; init; }

    public Guid? ParentId { get; init; }

    /// <summary>
    /// Newtonsoft writes this under the JSON key "public".
    /// </summary>
    [JsonProperty ("public")]
    public bool IsPublic { get; init; }

    public bool IncludeChildren { get; init; }

    /// <summary>
    /// Archive state is split the same way as in PageDetailsDto.
    /// </summary>
    public bool Archived { get; init; }
    public bool ArchivedExplicit { get; init; }
    public bool ArchivedInherited { get; init; }
    public DateTime? ArchivedAt { get; init; }
}
