/*
 * Limit and offset of a page, with the total held as a long.
 */
namespace TORTELIO.Pages.Service.Templates.Models;

public sealed class TemplatePaginationDto
{
    public int Limit { get; init; }

    public int Offset { get; init; }

    public long Total { get; init; }
}
