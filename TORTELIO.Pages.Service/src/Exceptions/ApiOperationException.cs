namespace TORTELIO.Pages.Service.Exceptions;

/// <summary>Operation failures mapped to API status and stable code.</summary>
public sealed class ApiOperationException : PagesApiException
{
    /// <summary>
    /// Takes status and code explicitly, for failures without a dedicated type.
    /// </summary>
    public ApiOperationException(int status, string message, string code)
        : base(status, message, code)
    {
    }
}
