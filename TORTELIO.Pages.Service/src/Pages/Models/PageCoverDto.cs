/*
 * Cover picture URL with an optional vertical position that may be null.
 */
namespace TORTELIO.Pages.Service.Pages.Models;

public sealed class PageCoverDto
{
    public string Url { get; init; }

    public int? VerticalPosition { get; init; }
}
