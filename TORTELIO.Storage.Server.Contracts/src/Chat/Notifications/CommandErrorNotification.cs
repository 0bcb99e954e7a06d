using System;
using System.Runtime.Serialization;

namespace TORTELIO.Storage.Server.Contracts.Chat.Notifications
{
    /// <summary>
    /// Returned when a chat command fails. SenderUniqueId ties it to the command.
    /// </summary>
    [DataContract]
    public class CommandErrorNotification : Notification
    {
        public CommandErrorNotification()
        {
        }

        /// <summary>
        /// Copies only the exception message. SenderUniqueId, ChatCommandType and Details must be
        /// set separately. A null exception throws NullReferenceException.
        /// </summary>
        public CommandErrorNotification(Exception exception)
        {
            Message = exception.Message;
        }
        /// <summary>
        /// Fixed type, so the client can tell an error from other notifications.
        /// </summary>
        [DataMember] public override NotificationType NotificationType => NotificationType.CommandError;

        /// <summary>
        /// Используется для обратной связи между командой на сервер и ответом
        /// </summary>
        [DataMember]
        public string SenderUniqueId { get; set; }

        /// <summary>
        /// Текст сообщения об ошибке
        /// </summary>
        [DataMember]
        public string Message { get; set; }

        /// <summary>
        /// Тип команды чата, вызвавшей ошибку
        /// </summary>
        [DataMember]
        public ChatCommandType ChatCommandType { get; set; }

        /// <summary>
        /// Дополнительные детали по вызванной ошибки
        /// </summary>
        [DataMember]
        public string Details { get; set; }
    }
}
