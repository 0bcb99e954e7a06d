/*
 * Workspace entry inside UserDto. It nests its members and pages, lists favorites as plain
 * strings, and fixes its JSON keys with explicit names.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json;

namespace TORTELIO.Pages.Service.Users.Models;

public sealed class WorkspaceDto
{
    [JsonProperty ("workspaceId")]
    public string WorkspaceId { get; init; }

    [JsonProperty ("workspaceName")]
    public string WorkspaceName { get; init; }

    [JsonProperty ("workspaceIcon")]
    public string WorkspaceIcon { get; init; }

    [JsonProperty ("members")]
    public IReadOnlyList<WorkspaceMemberDto> Members { get; init; }

    [JsonProperty ("pages")]
    public IReadOnlyList<WorkspacePageDto> Pages { get; init; }

    /// <summary>
    /// A nullable DateTime here, while UserDto keeps its CreatedAt as a string.
    /// </summary>
    [JsonProperty ("createdAt")]
    public DateTime? CreatedAt { get; init; }

    [JsonProperty ("favorites")]
    public IReadOnlyList<string> Favorites { get; init; }

    [JsonProperty ("avatarUrl")]
    public string AvatarUrl { get; init; }

    [JsonProperty ("plan")]
    public string Plan { get; init; }

    /// <summary>
    /// Serialized under the key "public", and defaults to false.
    /// </summary>
    [JsonProperty ("public")]
    public bool IsPublic { get; init; }
}
