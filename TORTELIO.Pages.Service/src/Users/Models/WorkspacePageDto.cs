/*
 * Flat page entry inside WorkspaceDto. It holds a nullable ParentId and no child list of its own.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json;

namespace TORTELIO.Pages.Service.Users.Models;

public sealed class WorkspacePageDto
{
    [JsonProperty ("id")]
    public string Id { get; init; }

    [JsonProperty ("reference")]
    public string Reference { get; init; }

    [JsonProperty ("path")]
    public string Path { get; init; }

    [JsonProperty ("icon")]
    public string Icon { get; init; }

    [JsonProperty ("title")]
    public string Title { get; init; }

    /// <summary>
    /// The timestamps are nullable DateTime values.
    /// </summary>
    [JsonProperty ("createdAt")]
    public DateTime? CreatedAt { get; init; }

    [JsonProperty ("favorite")]
    public IReadOnlyList<string> Favorite { get; init; }

    [JsonProperty ("updatedAt")]
    public DateTime? UpdatedAt { get; init; }

    /// <summary>
    /// A plain int, so it defaults to zero when unset.
    /// </summary>
    [JsonProperty ("order")]
    public int Order { get; init; }

    [JsonProperty ("parentId")]
    public Guid? ParentId { get; init; }

    /// <summary>
    /// Written under the key "public", the same key that PageSearchItemDto uses.
    /// </summary>
    [JsonProperty ("public")]
    public bool IsPublic { get; init; }

    [JsonProperty ("includeChildren")]
    public bool IncludeChildren { get; init; }
}
