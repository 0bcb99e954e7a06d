/*
 * Batch of delivery acknowledgements, each pairing a chat id with a message id in that chat.
 */
namespace TORTELIO.Dialogs.Service.Models;

public sealed class DeliveredRequest
{
    public List<DeliveredItem> Items { get; set; } = new();
}

public sealed class DeliveredItem
{
    public long ChatId { get; set; }

    public long MessageId { get; set; }
}
