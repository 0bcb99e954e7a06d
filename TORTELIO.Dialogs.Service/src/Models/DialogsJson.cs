using System.Text.Json;

namespace TORTELIO.Dialogs.Service.Models;

// Настройки JSON событий диалогов: pg_notify и кадры WebSocket.
public static class DialogsJson
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);
}
