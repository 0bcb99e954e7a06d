namespace TORTELIO.Dialogs.Service.Models;

// Событие, отправляемое в WebSocket клиента.
public sealed class WsEnvelope
{
    public string Type { get; set; }

    public long ChatId { get; set; }

    public long? MessageId { get; set; }

    public long UserId { get; set; }

    // Полное сообщение для message.created и message.updated.
    public MessageDto Message { get; set; }
}
