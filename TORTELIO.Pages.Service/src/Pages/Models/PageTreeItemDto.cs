/*
 * Recursive page-tree node. Children holds nested nodes of the same type and is left out of the
 * JSON when null.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json;

namespace TORTELIO.Pages.Service.Pages.Models;

public sealed class PageTreeItemDto
{
    public Guid PageId { get; init; }
    public string Title { get; init; }
    public string Icon { get; init; }
    public Guid? WorkspaceId { get; init; }
    public Guid? ParentId { get; init; }
    [JsonProperty ("public")]
    public bool IsPublic { get; init; }
    /// <summary>
    /// HasChildren is a separate flag, so a node can report children while Children is still null.
    /// </summary>
    public bool HasChildren { get; init; }
    public string ShortUrl { get; init; }
    public string Reference { get; init; }

    public DateTime? UpdatedAt { get; init; }
    public bool Archived { get; init; }
    public bool ArchivedExplicit { get; init; }
    public bool ArchivedInherited { get; init; }
    public DateTime? ArchivedAt { get; init; }
    public string Role { get; init; }

    /// <summary>
    /// Unlike the other properties it is settable, so the list can be filled after the node is
    /// created.
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public List<PageTreeItemDto> Children { get; set; }
}
