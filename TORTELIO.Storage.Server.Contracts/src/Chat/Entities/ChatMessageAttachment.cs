/*
 * Attachment reference of a chat message: an id plus a ChatContentType.
 */
namespace TORTELIO.Storage.Server.Contracts.Chat.Entities
{
    public sealed class ChatMessageAttachment
    {
        public long Id { get; set; }

        public ChatContentType Type { get; set; }
    }
}
