/*
 * Link preview data: source address, site name, title, description and image.
 */
namespace TORTELIO.Dialogs.Service.Models;

// Предпросмотр ссылки (og-теги).
public sealed class LinkPreviewDto
{
    public string Url { get; set; }

    public string SiteName { get; set; }

    public string Title { get; set; }

    public string Description { get; set; }

    // Адрес картинки из превью.
    public string ImageUrl { get; set; }
}
