/*
 * Workspace member: a string id and a role string, under the keys "id" and "role".
 */
using Newtonsoft.Json;

namespace TORTELIO.Pages.Service.Users.Models;

public sealed class WorkspaceMemberDto
{
    [JsonProperty ("id")]
    public string Id { get; init; }

    [JsonProperty ("role")]
    public string Role { get; init; }
}
