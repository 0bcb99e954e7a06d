using System;

namespace TORTELIO.Storage.Server.Contracts.Models
{
    /// <summary>
    /// Устройства пользователя
    /// </summary>
    public class Device
    {
        public int Id { get; set; }

        /// <summary>
        /// Id пользователя арм, из которого был отправлен токен
        /// </summary>
        public long UserId { get; set; }

        /// <summary>
        /// Статус устройства
        /// </summary>
        public DeviceStatus Status { get; set; }

        public DeviceType Type { get; set; }

        /// <summary>
        /// Уникальный идентификатор путем генерации Guid
        /// </summary>
        public string DeviceUid { get; set; }

        /// <summary>
        /// Токен для PUSH-уведомлений
        /// </summary>
        public string DevicePushToken { get; set; }

        /// <summary>
        /// Описание устройства из агента браузера
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Версия клиента
        /// </summary>
        public string ClientVersion { get; set; }

        /// <summary>
        /// Модель устройства
        /// </summary>
        public string DeviceModel { get; set; }

        /// <summary>
        /// Версия ОС
        /// </summary>
        public string OsVersion { get; set; }

        /// <summary>
        /// Метка времени создания записи
        /// </summary>
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// Хеш пароля пользователя
        /// </summary>
        public string PasswordHash { get; set; }

        /// <summary>
        /// Идентификатор устройства для VoIP-звонков
        /// </summary>
        public string VoipId { get; set; }
    }
}
