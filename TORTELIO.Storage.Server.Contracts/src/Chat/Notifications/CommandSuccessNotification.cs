using System.Runtime.Serialization;

namespace TORTELIO.Storage.Server.Contracts.Chat.Notifications
{
    /// <summary>
    /// Returned when a chat command succeeds, matched to it by SenderUniqueId.
    /// </summary>
    [DataContract]
    public class CommandSuccessNotification : Notification
    {
        public override NotificationType NotificationType => NotificationType.CommandSuccess;

        /// <summary>
        /// Используется для обратной связи между командой на сервер и ответом
        /// </summary>
        [DataMember]
        public string SenderUniqueId { get; set; }
    }
}
