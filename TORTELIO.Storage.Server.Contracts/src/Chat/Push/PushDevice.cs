using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Contracts.Chat.Push
{
    /// <summary>
    /// Target device for a push, plus the app it runs.
    /// </summary>
    public class PushDevice
    {
        public Device Device { get; set; }

        /// <summary>
        /// Для сообщений которые посылаются сервером от имени пользователя
        /// заполнять это свойство не обязательно
        /// </summary>
        public ClientApplicationType ClientApplicationType { get; set; }
    }
}
