/*
 * Full user profile with nested workspaces. Every property has an explicit camelCase JSON name, so
 * the keys stay fixed whatever the serializer's naming settings.
 */
using System.Collections.Generic;

using Newtonsoft.Json;

namespace TORTELIO.Pages.Service.Users.Models;

public sealed class UserDto
{
    [JsonProperty ("name")]
    public string Name { get; init; }

    [JsonProperty ("email")]
    public string Email { get; init; }

    [JsonProperty ("darkMode")]
    public bool DarkMode { get; init; }

    [JsonProperty ("profilePicture")]
    public ProfilePictureDto ProfilePicture { get; init; }

    /// <summary>
    /// Each workspace nests its own members and pages.
    /// </summary>
    [JsonProperty ("workspaces")]
    public IReadOnlyList<WorkspaceDto> Workspaces { get; init; }

    [JsonProperty ("createdAt")]
    public string CreatedAt { get; init; }

    /// <summary>
    /// Id and UserId are both strings, here and in UserGeneralDto.
    /// </summary>
    [JsonProperty ("id")]
    public string Id { get; init; }

    [JsonProperty ("activeWorkspaceId")]
    public string ActiveWorkspaceId { get; init; }

    [JsonProperty ("plan")]
    public string Plan { get; init; }

    [JsonProperty ("lang")]
    public string Lang { get; init; }

    [JsonProperty ("userId")]
    public string UserId { get; init; }
}
