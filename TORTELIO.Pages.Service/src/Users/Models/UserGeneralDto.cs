/*
 * User profile without workspaces. It matches UserDto but has a flat AvatarUrl instead of a
 * ProfilePicture object.
 */
using Newtonsoft.Json;

namespace TORTELIO.Pages.Service.Users.Models;

public sealed class UserGeneralDto
{
    [JsonProperty ("name")]
    public string Name { get; init; }

    [JsonProperty ("email")]
    public string Email { get; init; }

    /// <summary>
    /// A plain string, not the nested object that UserDto uses.
    /// </summary>
    [JsonProperty ("avatarUrl")]
    public string AvatarUrl { get; init; }

    [JsonProperty ("createdAt")]
    public string CreatedAt { get; init; }

    [JsonProperty ("id")]
    public string Id { get; init; }

    [JsonProperty ("activeWorkspaceId")]
    public string ActiveWorkspaceId { get; init; }

    /// <summary>
    /// A plain bool, so it reads false when not set.
    /// </summary>
    [JsonProperty ("darkMode")]
    public bool DarkMode { get; init; }

    [JsonProperty ("plan")]
    public string Plan { get; init; }

    [JsonProperty ("lang")]
    public string Lang { get; init; }

    [JsonProperty ("userId")]
    public string UserId { get; init; }
}
