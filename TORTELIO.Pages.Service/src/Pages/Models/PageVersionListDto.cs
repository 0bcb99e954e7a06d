using System.Collections.Generic;

namespace TORTELIO.Pages.Service.Pages.Models;

/// <summary>
/// DTO para resposta paginada de lista de versões.
/// </summary>
public sealed class PageVersionListDto
{
    /// <summary>
    /// The elements are metadata only, without content.
    /// </summary>
    public IReadOnlyList<PageVersionItemDto> Items { get; init; }
    public long Total { get; init; }
    public int Offset { get; init; }
    public int Limit { get; init; }
}
