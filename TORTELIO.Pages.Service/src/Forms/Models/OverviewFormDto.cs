/*
 * Overview list entry with summary fields plus Source, Role and SharedAt.
 */
using Newtonsoft.Json;

namespace TORTELIO.Pages.Service.Forms.Models;

public sealed class OverviewFormDto
{
    public Guid Id { get; init; }

    public string Name { get; init; }

    public string Icon { get; init; }

    public Guid? WorkspaceId { get; init; }

    /// <summary>
    /// Serialized under the JSON name "public", as in FormDto.
    /// </summary>
    [JsonProperty("public")]
    public bool IsPublic { get; init; }

    public DateTime? CreatedAt { get; init; }

    public DateTime? UpdatedAt { get; init; }

    public int SubmitCount { get; init; }

    /// <summary>
    /// Read-only alias of SubmitCount, so both names appear in JSON with the same number.
    /// </summary>
    public int ResponsesCount => SubmitCount;

    public string Source { get; init; }

    public string Role { get; init; }

    public DateTime? SharedAt { get; init; }
}
