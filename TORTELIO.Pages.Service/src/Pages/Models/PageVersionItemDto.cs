/*
 * Metadata for one entry in a version list. The class is not sealed, and PageVersionDto derives
 * from it to add the page id, content and cover.
 */
using Newtonsoft.Json.Linq;

namespace TORTELIO.Pages.Service.Pages.Models;

/// <summary>
/// DTO para item de lista de versões (metadados).
/// </summary>
public class PageVersionItemDto
{
    public string Id { get; init; }
    public int VersionNo { get; init; }
    public string ActionType { get; init; }
    public string Label { get; init; }
    public string Comment { get; init; }
    public string CreatedAt { get; init; }
    /// <summary>
    /// A nullable long, so a version may have no recorded creator.
    /// </summary>
    public long? CreatedBy { get; init; }
    public string CreatedByName { get; init; }
    public int ContentBytes { get; init; }
    public string Title { get; init; }
    public string Icon { get; init; }
    public string SourceVersionId { get; init; }
}
