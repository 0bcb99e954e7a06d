namespace TORTELIO.Pages.Service.Exceptions;

/// <summary>Indicates the user session token has expired; server maps it to an API error response.</summary>
public sealed class TokenExpiredException : PagesApiException
{
    /// <summary>
    /// Returned as 401 with its own code, so clients can tell an expired token apart from other
    /// failures.
    /// </summary>
    public TokenExpiredException()
        : base(401, "Token expired", "ERR_TOKEN_EXPIRED")
    {
    }

    /// <summary>
    /// A blank message falls back to "Token expired".
    /// </summary>
    public TokenExpiredException(string message)
        : base(401, Safe(message, "Token expired"), "ERR_TOKEN_EXPIRED")
    {
    }

    public TokenExpiredException(string message, Exception innerException)
        : base(401, Safe(message, "Token expired"), "ERR_TOKEN_EXPIRED", innerException)
    {
    }
}
