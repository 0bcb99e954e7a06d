namespace TORTELIO.Pages.Service.Exceptions;

/// <summary>Thrown when a domain lookup fails or the resource should be hidden as missing.</summary>
public sealed class ResourceNotFoundException : PagesApiException
{
    public ResourceNotFoundException()
        : base(404, "Resource not found", "ERR_NOT_FOUND")
    {
    }

    /// <summary>
    /// A blank message becomes "Resource not found".
    /// </summary>
    public ResourceNotFoundException(string message)
        : base(404, Safe(message, "Resource not found"), "ERR_NOT_FOUND")
    {
    }

    public ResourceNotFoundException(string message, Exception innerException)
        : base(404, Safe(message, "Resource not found"), "ERR_NOT_FOUND", innerException)
    {
    }

    /// <summary>Builds a message for a missing resource addressed by a field and value.</summary>
    public ResourceNotFoundException(string resourceName, string fieldName, object fieldValue)
        : base(404, $"{resourceName} not found with {fieldName} : '{fieldValue}'", "ERR_NOT_FOUND")
    {
    }
}
