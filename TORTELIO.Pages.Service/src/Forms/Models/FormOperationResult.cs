/*
 * Immutable operation outcome with status, success flag, message and code set once in the
 * constructor, the same status-and-code pair PagesApiException carries.
 */
namespace TORTELIO.Pages.Service.Forms.Models;

public sealed class FormOperationResult
{
    public FormOperationResult(int status, bool success, string message, string code)
    {
        Status = status;
        Success = success;
        Message = message;
        Code = code;
    }

    public int Status { get; }

    public bool Success { get; }

    public string Message { get; }

    public string Code { get; }
}
