/*
 * Responsive image with 1x and 2x sources. It matches TemplateCardImageDto except that it has no
 * placeholder URL.
 */
namespace TORTELIO.Pages.Service.Templates.Models;

public sealed class TemplateResponsiveImageDto
{
    public string Src { get; init; }

    public string Src2x { get; init; }

    public int? Width { get; init; }

    public int? Height { get; init; }

    public string ContentType { get; init; }
}
