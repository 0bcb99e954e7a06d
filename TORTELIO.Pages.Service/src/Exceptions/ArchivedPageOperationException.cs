/*
 * Conflict error with status 409 and code ERR_STATE, whose default message is "Page is archived".
 */
namespace TORTELIO.Pages.Service.Exceptions;

public sealed class ArchivedPageOperationException : PagesApiException
{
    public ArchivedPageOperationException()
        : base(409, "Page is archived", "ERR_STATE")
    {
    }

    /// <summary>
    /// A blank message falls back to "Page is archived", so the message is never empty.
    /// </summary>
    public ArchivedPageOperationException(string message)
        : base(409, Safe(message, "Page is archived"), "ERR_STATE")
    {
    }

    public ArchivedPageOperationException(string message, Exception innerException)
        : base(409, Safe(message, "Page is archived"), "ERR_STATE", innerException)
    {
    }
}
