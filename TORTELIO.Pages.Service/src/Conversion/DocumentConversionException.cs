/*
 * Exception for document conversion failures; one constructor also records an optional numeric
 * error code.
 */
namespace TORTELIO.Pages.Service.Conversion;

public sealed class DocumentConversionException : Exception
{
    public DocumentConversionException()
    {
    }

    public DocumentConversionException(string message)
        : base(message)
    {
    }

    public DocumentConversionException(string message, Exception innerException)
        : base(message, innerException)
    {
    }

    public DocumentConversionException(string message, int? errorCode)
        : base(message)
    {
        ErrorCode = errorCode;
    }

    /// <summary>
    /// Set only by the message-and-code constructor; every other constructor leaves it null.
    /// </summary>
    public int? ErrorCode { get; }
}
