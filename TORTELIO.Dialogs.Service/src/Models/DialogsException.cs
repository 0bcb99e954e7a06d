namespace TORTELIO.Dialogs.Service.Models;

// Отказ сервиса диалогов с HTTP-кодом, который хост отдаёт клиенту.
public class DialogsException : Exception
{
    public DialogsException(int statusCode, string message)
        : base(message)
    {
        StatusCode = statusCode;
    }

    public int StatusCode { get; }

    public static DialogsException BadRequest(string message) => new(400, message);

    public static DialogsException Forbidden(string message) => new(403, message);

    public static DialogsException NotFound(string message) => new(404, message);
}

// Хранилище (КС24) ответило на вызов ошибкой.
public sealed class DialogsKs24Exception : Exception
{
    public DialogsKs24Exception(string message, Exception innerException = null)
        : base(message, innerException)
    {
    }
}
