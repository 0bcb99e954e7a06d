/*
 * Card image with standard and 2x sources, a placeholder URL, optional dimensions and a content
 * type.
 */
namespace TORTELIO.Pages.Service.Templates.Models;

public sealed class TemplateCardImageDto
{
    public string Src { get; init; }

    public string Src2x { get; init; }

    public string PlaceholderUrl { get; init; }

    public int? Width { get; init; }

    public int? Height { get; init; }

    public string ContentType { get; init; }
}
