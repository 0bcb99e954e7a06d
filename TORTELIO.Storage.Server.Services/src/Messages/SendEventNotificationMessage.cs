using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Notifications;

namespace TORTELIO.Storage.Server.Services.Messages
{
    /// <summary>
    /// Event notifications sent in one batch for one user.
    /// </summary>
    public class SendEventNotificationMessage
    {
        public List<EventNotification> Events { get; set; }

        /// <summary>
        /// Используется только для проверки включенности нотификации и лимита (тариф).
        /// Заполнение остальных полей не обязательно.
        /// </summary>
        public User User { get; set; }
    }
}
