/*
 * Bundles a push text with its target user, a message id and a room jid.
 */
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Contracts.Chat.Push
{
    public class PushMessage
    {
        public User User { get; set; }

        public string Message { get; set; }

        public string MessageId { get; set; }

        public string RoomJid { get; set; }
    }
}
