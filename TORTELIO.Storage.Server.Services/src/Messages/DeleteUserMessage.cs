using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Contracts.UserTasks;

namespace TORTELIO.Storage.Server.Services.Messages
{
    /// <summary>
    /// Queue message to delete a user. The acting user (UserId) and the deleted user (DeleteUserId)
    /// are kept apart.
    /// </summary>
    public class DeleteUserMessage
    {
        /// <summary>
        /// Задача, ссылка на которую в дальнейшем возвращается
        /// </summary>
        public UserTask Task { get; set; }

        /// <summary>
        /// Пользователь, который инициализировал действие
        /// </summary>
        public long UserId { get; set; }

        /// <summary>
        /// Удаляемый пользователь
        /// </summary>
        public long DeleteUserId { get; set; }

        /// <summary>
        /// Контекст (сокращенная версия) для получения информации о клиенте и пользователе
        /// </summary>
        public ApiContext Context { get; set; }
    }
}
