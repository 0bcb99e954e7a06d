using System;

namespace TORTELIO.Storage.Server.Contracts.V2.Auth
{
    public class TokenResponse
    {
        public string AccessToken { get; set; }

        public string RefreshToken { get; set; }

        /// <summary>
        /// Время истечения токена
        /// </summary>
        public DateTime ExpiredAt { get; set; }

        /// <summary>
        /// Новое ли устройство, с которого заходят (при смене приложения/oc)
        /// Используются как порог входа в аккаунт.
        /// </summary>
        public bool IsNewDevice { get; set; }
    }
}
