/*
 * MessageSentResult notification whose fields all come from BaseItemCreatedNotification; this type
 * only fixes the tag.
 */
using System.Runtime.Serialization;
using TORTELIO.Storage.Server.Contracts.Chat;

namespace TORTELIO.Storage.Server.Contracts.Chat.Notifications
{
    [DataContract]
    public class MessageSentNotification : BaseItemCreatedNotification
    {
        [DataMember]
        public override NotificationType NotificationType => NotificationType.MessageSentResult;
    }
}
