/*
 * Error for any HTTP status; only 403 and 404 get their own code and default message.
 */
namespace TORTELIO.Pages.Service.Exceptions;

/// <summary>Maps an arbitrary HTTP status code to API error payload shape.</summary>
public sealed class ResponseStatusException : PagesApiException
{
    /// <summary>
    /// Example: new ResponseStatusException(409) gets message "Request failed" and code
    /// ERR_HTTP_STATUS; a non-blank reason replaces only the message.
    /// </summary>
    public ResponseStatusException(int status, string reason = null)
        : base(status, Safe(reason, FallbackOf(status)), CodeOf(status))
    {
    }

    /// <summary>
    /// 404 yields ERR_NOT_FOUND, the same code ResourceNotFoundException uses.
    /// </summary>
    private static string CodeOf(int status) => status switch
    {
        403 => "ERR_403",
        404 => "ERR_NOT_FOUND",
        _ => "ERR_HTTP_STATUS"
    };

    private static string FallbackOf(int status) => status switch
    {
        403 => "Forbidden",
        404 => "Resource not found",
        _ => "Request failed"
    };
}
