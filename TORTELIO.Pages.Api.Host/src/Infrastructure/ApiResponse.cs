using Newtonsoft.Json;

namespace TORTELIO.Pages.Api.Host.Infrastructure;

/// <summary>
/// Success envelope with a message and no code.
/// </summary>
public sealed class ApiResponse
{
    public ApiResponse(bool success, string message)
    {
        Success = success;
        Message = message;
    }

    [JsonProperty("success")]
    public bool Success { get; }

    [JsonProperty("message")]
    public string Message { get; }
}
