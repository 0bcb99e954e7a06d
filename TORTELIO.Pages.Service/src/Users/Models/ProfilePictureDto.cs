/*
 * Profile picture holder whose Url is written under the JSON key "url".
 */
using Newtonsoft.Json;

namespace TORTELIO.Pages.Service.Users.Models;

public sealed class ProfilePictureDto
{
    [JsonProperty ("url")]
    public string Url { get; init; }
}
