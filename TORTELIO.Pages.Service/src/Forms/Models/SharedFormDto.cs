/*
 * Entry in the list of shared forms with a Role string; IsPublic is written to JSON as "public".
 */
using Newtonsoft.Json;

namespace TORTELIO.Pages.Service.Forms.Models;

public sealed class SharedFormDto
{
    public Guid Id { get; init; }

    public string Name { get; init; }

    public string Icon { get; init; }

    public Guid? WorkspaceId { get; init; }

    [JsonProperty("public")]
    public bool IsPublic { get; init; }

    public DateTime? UpdatedAt { get; init; }

    public int SubmitCount { get; init; }

    public string Role { get; init; }
}
