using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Contracts.Notifications
{
    /// <summary>
    /// PUSH-сообщение. WS + MQTT.
    /// </summary>
    /// <typeparam name="T">Объект отправки полезной нагрузки.</typeparam>
    public class SendNotificationMessage<T>
    {
        /// <summary>
        /// Список идентификаторов пользователей
        /// </summary>
        public List<long> UserIds { get; set; }

        /// <summary>
        /// Заголовок
        /// </summary>
        public string Title { get; set; }
        /// <summary>
        /// Основной текст 
        /// </summary>
        public string Text { get; set; }

        /// <summary>
        /// Id сообщения
        /// </summary>
        public string MessageId { get; set; }

        /// <summary>
        /// Объект передачи полезной нагрузки
        /// </summary>
        public T Payload { get; set; }

        /// <summary>
        /// Тип PUSH
        /// </summary>
        public NotificationType Type { get; set; }
    }

    /// <summary>
    /// PUSH без полезной нагрузки.
    /// </summary>
    public class SendNotificationMessage : SendNotificationMessage<dynamic>
    {

    }
}
