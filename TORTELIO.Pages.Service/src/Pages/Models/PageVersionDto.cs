using Newtonsoft.Json.Linq;

namespace TORTELIO.Pages.Service.Pages.Models;

/// <summary>
/// DTO para versão completa (metadados + conteúdo).
/// </summary>
public sealed class PageVersionDto : PageVersionItemDto
{
    /// <summary>
    /// Adds the content and cover to the metadata.
    /// </summary>
    public string PageId { get; init; }
    public JObject Content { get; init; }
    public PageCoverDto CoverPicture { get; init; }
}
