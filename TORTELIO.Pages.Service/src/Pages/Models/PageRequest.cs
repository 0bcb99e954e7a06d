/*
 * Body for creating or updating a page. A missing bool reads as false and a missing icon as null.
 * IconPresent and IscryptedPresent record whether those fields were actually sent.
 */
using System.Collections.Generic;

using Newtonsoft.Json.Linq;

namespace TORTELIO.Pages.Service.Pages.Models;

public sealed class PageRequest
{
    public string Title { get; init; }

    public string Icon { get; init; }
    
    public bool IconPresent { get; init; }

    public PageCoverDto CoverPicture { get; init; }

    public JObject Content { get; init; }

    public IReadOnlyList<string> Favorite { get; init; }

    public PageSettingsDto PageSettings { get; init; }

    public string Path { get; init; }

    public string WorkspaceId { get; init; }

    /// <summary>
    /// Nullable, so the order can be left unset.
    /// </summary>
    public int? Order { get; init; }

    public string ParentId { get; init; }

    public bool Iscrypted { get; init; }
    public bool IscryptedPresent { get; init; }
}
