/*
 * Defines the JSON error body the API returns: a success flag, a message and a code. The
 * two-argument constructor always sets success to false.
 */
using Newtonsoft.Json;

namespace TORTELIO.Pages.Api.Host.Infrastructure;

/// <summary>
/// Error envelope returned by the API.
/// </summary>
public sealed class ApiErrorResponse
{
    public ApiErrorResponse(string message, string code) : this(false, message, code)
    {
    }

    public ApiErrorResponse(bool success, string message, string code)
    {
        Success = success;
        Message = message;
        Code = code;
    }

    [JsonProperty("success")]
    public bool Success { get; }

    /// <summary>
    /// Nullable and serialized even when null, so clients may receive "message": null.
    /// </summary>
    [JsonProperty("message")]
    public string? Message { get; }

    [JsonProperty("code")]
    public string Code { get; }
}
