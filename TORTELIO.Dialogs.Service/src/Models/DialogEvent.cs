/*
 * Describes an action by a user in a chat, optionally tied to one message, named by a type string.
 */
namespace TORTELIO.Dialogs.Service.Models;

public sealed class DialogEvent
{
    public string Type { get; set; }

    public long ChatId { get; set; }

    public long? MessageId { get; set; }

    public long ActorId { get; set; }

    // Дополнительные получатели события.
    public long[] ExtraUserIds { get; set; }
}
