/*
 * Full details of one page and its owner. Newtonsoft writes IsDeleted and IsPublic under the JSON
 * keys "deleted" and "public".
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TORTELIO.Pages.Service.Pages.Models;

public sealed class PageDetailsDto
{
    public string Title { get; init; }

    public string Icon { get; init; }

    public PageCoverDto CoverPicture { get; init; }

    /// <summary>
    /// Content is a raw JToken, so this type does not fix its shape.
    /// </summary>
    public JToken Content { get; init; }

    public IReadOnlyList<string> Favorite { get; init; }

    public PageSettingsDto PageSettings { get; init; }

    public string Path { get; init; }

    public string WorkspaceId { get; init; }

    public string Reference { get; init; }

    /// <summary>
    /// Timestamps here are strings, not DateTime, so their format is whatever the producer writes.
    /// </summary>
    public string CreatedAt { get; init; }

    public Guid Id { get; init; }

    public string UpdatedAt { get; init; }

    [JsonProperty ("deleted")]
    public bool IsDeleted { get; init; }

    public string DeletedAt { get; init; }

    [JsonProperty ("public")]
    public bool IsPublic { get; init; }

    public bool IncludeChildren { get; init; }

    public Guid? ParentId { get; init; }

    public bool Iscrypted { get; init; }

    /// <summary>
    /// Archived comes with separate explicit and inherited flags, so each source of archiving can
    /// be told apart.
    /// </summary>
    public bool Archived { get; init; }
    public bool ArchivedExplicit { get; init; }
    public bool ArchivedInherited { get; init; }
    public string ArchivedAt { get; init; }
    public bool CanRestore { get; init; }
    public bool CanDeletePermanently { get; init; }
    public PageOwnerDto Owner { get; init; }
    public string EffectiveRole { get; init; }

}

/// <summary>
/// Owner summary nested in PageDetailsDto.Owner.
/// </summary>
public sealed class PageOwnerDto
{
    public long Id { get; init; }
    public string Name { get; init; }
    public string Email { get; init; }
    public string AvatarUrl { get; init; }
}
