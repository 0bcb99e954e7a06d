using System;

namespace TORTELIO.Storage.Server.Contracts.Models
{
    /// <summary>
    /// Токен авторизации
    /// </summary>
    public class AccessToken
    {
        /// <summary>
        /// Id
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// Идентификатор пользователя (внешний)
        /// </summary>
        public long UserId { get; set; }

        /// <summary>
        /// Идентификатор приложения (внешний)
        /// </summary>
        public int ApplicationId { get; set; }

        /// <summary>
        /// Идентификатор устройства (внешний)
        /// </summary>
        public long? DeviceId { get; set; }

        /// <summary>
        ///  Статус
        /// </summary>
        public AccessTokenStatus Status { get; set; }

        /// <summary>
        ///  Токен
        /// </summary>
        public string Token { get; set; }

        /// <summary>
        /// Refresh-токен
        /// </summary>
        public string RefreshToken { get; set; }

        /// <summary>
        /// Дата истечения актуальности (UTC)
        /// </summary>
        public DateTime ExpiredAt { get; set; }

        /// <summary>
        /// Новое устройство?
        /// </summary>
        public bool IsNewDevice { get; set; }

        /// <summary>
        /// IP адрес
        /// </summary>
        public string Ip { get; set; }

        /// <summary>
        /// Система
        /// </summary>
        public string SystemName { get; set; }

        /// <summary>
        /// OAuth2
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// Метка времени создания записи
        /// </summary>
        public DateTime Timestamp { get; set; }

    }
}
