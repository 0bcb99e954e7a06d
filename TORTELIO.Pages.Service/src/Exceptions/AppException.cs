/*
 * Status 500 error with the fixed code ERR_APP.
 */
namespace TORTELIO.Pages.Service.Exceptions;

/// <summary>Internal server failure (HTTP 500).</summary>
public sealed class AppException : PagesApiException
{
    public AppException()
        : base(500, "Internal error", "ERR_APP")
    {
    }

    /// <summary>
    /// A null, empty or whitespace message is replaced by "Internal error" through Safe.
    /// </summary>
    public AppException(string message)
        : base(500, Safe(message, "Internal error"), "ERR_APP")
    {
    }

    public AppException(string message, Exception innerException)
        : base(500, Safe(message, "Internal error"), "ERR_APP", innerException)
    {
    }
}
