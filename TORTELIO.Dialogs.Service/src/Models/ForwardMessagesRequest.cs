/*
 * Body naming the messages to forward and the chats that should receive them.
 */
namespace TORTELIO.Dialogs.Service.Models;

public sealed class ForwardMessagesRequest
{
    public List<long> MessageIds { get; set; } = new();

    public List<long> ChatIds { get; set; } = new();
}
