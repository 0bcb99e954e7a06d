namespace TORTELIO.Pages.Service.Pages.Models;

/// <summary>
/// DTO para resultado de restauração de versão.
/// </summary>
public sealed class PageVersionRestoreResultDto
{
    /// <summary>
    /// A restore creates a new version rather than rewinding, so VersionNo is that new number.
    /// </summary>
    public string NewVersionId { get; init; }
    public int VersionNo { get; init; }
}
