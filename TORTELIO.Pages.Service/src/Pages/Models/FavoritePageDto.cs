/*
 * Favorite-page entry. Newtonsoft writes IsPublic and IsDeleted under the JSON keys "public" and
 * "deleted".
 */
using System;

using Newtonsoft.Json;

namespace TORTELIO.Pages.Service.Pages.Models;

public sealed class FavoritePageDto
{
    public string Id { get; init; }

    public string Title { get; init; }

    public string Icon { get; init; }

    public string WorkspaceId { get; init; }

    [JsonProperty ("public")]
    public bool IsPublic { get; init; }

    /// <summary>
    /// Nullable, so an entry may have no added time.
    /// </summary>
    public DateTime? AddedAt { get; init; }

    [JsonProperty ("deleted")]
    public bool IsDeleted { get; init; }
}
