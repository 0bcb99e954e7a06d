/*
 * Three member shapes used in sharing: a search hit with the user's current role, an owner entry,
 * and an access entry that splits effective, direct and inherited roles.
 */
using Newtonsoft.Json;

namespace TORTELIO.Pages.Service.Pages.Models;

public sealed class ShareSearchUserDto
{
    public long UserId { get; init; }
    public string FullName { get; init; }
    public string Email { get; init; }
    public string AvatarUrl { get; init; }
    public string CurrentRole { get; init; }
}

public sealed class PageOwnerMemberDto
{
    public long UserId { get; init; }
    public string Email { get; init; }
    public string Name { get; init; }
    public string AvatarUrl { get; init; }
    public string Role { get; init; }
}

public sealed class PageAccessMemberDto
{
    public long UserId { get; init; }
    public string Email { get; init; }
    public string Name { get; init; }
    public string AvatarUrl { get; init; }
    public string Role { get; init; }
    public string EffectiveRole { get; init; }
    public string DirectRole { get; init; }
    public string InheritedRole { get; init; }
    /// <summary>
    /// Guid is fully qualified because the file imports only Newtonsoft.Json.
    /// </summary>
    public global::System.Guid? InheritedFromPageId { get; init; }

    /// <summary>
    /// The explicit name "isInherited" fixes the JSON key whatever the serializer's naming
    /// settings.
    /// </summary>
    [JsonProperty ("isInherited")]
    public bool IsInherited { get; init; }
}
