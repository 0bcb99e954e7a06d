namespace TORTELIO.Dialogs.Service.Configuration;

// Хранилище (КС24), в котором лежат пользователи, файлы, документы и календари чатов.
public sealed class Ks24Options
{
    // Базовый адрес REST API сервера хранилища (http://host:port).
    public string Url { get; set; }

    // Токен доступа учётной записи, от имени которой диалоги вызывают хранилище.
    public string Token { get; set; }

    // Папка документов, в которой создаются папки чатов.
    public long FolderId { get; set; }
}
