using System.Runtime.Serialization;

namespace TORTELIO.Storage.Server.Contracts.Chat.Notifications
{
    /// <summary>
    /// Base class for notifications that report a created entity back to the sender.
    /// </summary>
    [DataContract]
    public abstract class BaseItemCreatedNotification : Notification
    {
        /// <summary>
        /// Используется для обратной связи между командой на сервер и ответом
        /// </summary>
        [DataMember]
        public string SenderUniqueId { get; set; }

        /// <summary>
        /// ID созданной сущности
        /// </summary>
        [DataMember]
        public long ResultedId { get; set; }
    }
}
