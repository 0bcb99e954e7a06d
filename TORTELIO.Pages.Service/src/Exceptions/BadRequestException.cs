/*
 * Every constructor fixes status 400 and code ERR_BAD_REQUEST; only the message and the inner
 * exception vary.
 */
namespace TORTELIO.Pages.Service.Exceptions;

/// <summary>Client sent invalid or unprocessable parameters (HTTP 400).</summary>
public sealed class BadRequestException : PagesApiException
{
    public BadRequestException()
        : base(400, "Invalid request", "ERR_BAD_REQUEST")
    {
    }

    /// <summary>
    /// Blank input falls back: new BadRequestException("  ").Message is "Invalid request".
    /// </summary>
    public BadRequestException(string message)
        : base(400, Safe(message, "Invalid request"), "ERR_BAD_REQUEST")
    {
    }

    public BadRequestException(string message, Exception innerException)
        : base(400, Safe(message, "Invalid request"), "ERR_BAD_REQUEST", innerException)
    {
    }
}
