/*
 * Base error carrying an HTTP status and a string code beside the message; the subclasses fix both
 * and route their messages through Safe.
 */
namespace TORTELIO.Pages.Service.Exceptions;

/// <summary>Base exception for mapping to stable API error responses.</summary>
public class PagesApiException : Exception
{
    public PagesApiException(int status, string message, string code)
        : base(message)
    {
        Status = status;
        Code = code;
    }

    public PagesApiException(int status, string message, string code, Exception innerException)
        : base(message, innerException)
    {
        Status = status;
        Code = code;
    }

    public int Status { get; }

    public string Code { get; }

    /// <summary>
    /// Returns fallback when message is null, empty or whitespace, otherwise message unchanged;
    /// e.g. Safe(" ", "Token expired") gives "Token expired".
    /// </summary>
    protected static string Safe(string message, string fallback)
        => string.IsNullOrWhiteSpace(message) ? fallback : message;
}
