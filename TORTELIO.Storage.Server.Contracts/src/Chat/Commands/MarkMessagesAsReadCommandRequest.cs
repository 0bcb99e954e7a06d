/*
 * Request tagged MarkMessagesAsRead by its type. Its interlocutor id and message id pair with the
 * InterlocutorId and LastReadMessageId fields of UnreadMessageCountChangedNotification.
 */
using System.Runtime.Serialization;

namespace TORTELIO.Storage.Server.Contracts.Chat.Commands
{
    [DataContract]
    public class MarkMessagesAsReadCommandRequest : CommandRequest
    {
        [DataMember]
        public override ChatCommandType ChatCommandType => ChatCommandType.MarkMessagesAsRead;

        [DataMember]
        public long InterlocutorId { get; set; }

        [DataMember]
        public long MessageId { get; set; }
    }
}
