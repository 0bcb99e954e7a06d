using TORTELIO.Storage.Server.Dal.Files.Entities;

namespace TORTELIO.Storage.Server.Services.Messages
{
    /// <summary>
    /// Input for computing user activity from a file event.
    /// </summary>
    public class UserActivityCalculateMessage
    {
        public FileEntity FileEntity { get; set; }

        /// <summary>
        /// Токен должен быть заполнен если триггер срабатывает при добавлении документа
        /// </summary>
        public long? TokenId { get; set; }
        /// <summary>
        /// Nullable, so the message can also be built without a user.
        /// </summary>
        public long? UserId { get; set; }
    }
}
