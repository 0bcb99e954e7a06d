using System.Runtime.Serialization;

using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Contracts.V2.Auth
{
    /// <summary>
    /// DataContractSerializer handles only members marked DataMember. Ip, ApiContext and
    /// UserActionType have no DataMember mark, so they are neither read from nor written to the
    /// contract and must be set some other way.
    /// </summary>
    [DataContract]
    public class LoginRequest : ILoginCredentials
    {
        /// <summary>
        /// Тело логина или код администратора при входе под пользователем.
        /// </summary>
        [DataMember]
        public string LoginAs { get; set; }

        /// <summary>
        /// Тело логина.
        /// </summary>
        [DataMember]
        public string Login { get; set; }

        /// <summary>
        /// Тело логина для входа по Ldap.
        /// </summary>
        [DataMember]
        public string LoginLdap { get; set; }

        /// <summary>
        /// Тело пароля.
        /// </summary>
        [DataMember]
        public string Password { get; set; }

        /// <summary>
        /// Хэш пароля.
        /// </summary>
        [DataMember]
        public string PasswordHash { get; set; }

        /// <summary>
        /// Зашифрованное тело пароля.
        /// </summary>
        [DataMember]
        public string CryptedPassword { get; set; }

        /// <summary>
        /// Идентификатор устройства.
        /// </summary>
        [DataMember]
        public string DeviceId { get; set; }

        /// <summary>
        /// Описание устройства.
        /// </summary>
        [DataMember]
        public string DeviceDescription { get; set; }

        /// <summary>
        /// Ид пользователя.
        /// </summary>
        [DataMember]
        public long? UserId { get; set; }

        /// <summary>
        /// Список ролей.
        /// </summary>
        [DataMember]
        public string[] Roles { get; set; }

        /// <summary>
        /// Тип приложения: WEB, Android, iOS
        /// </summary>
        [DataMember]
        public string ApplicationType { get; set; }

        /// <summary>
        /// Идентификатор для пуш уведомлений
        /// </summary>
        [DataMember]
        public string PushId { get; set; }

        /// <summary>
        /// Идентификатор для под уведомлений
        /// </summary>
        [DataMember]
        public string VoipId { get; set; }

        /// <summary>
        /// Версия ос
        /// </summary>
        [DataMember]
        public string OsVersion { get; set; }

        /// <summary>
        /// Версия приложения
        /// </summary>
        [DataMember]
        public string ApplicationVersion { get; set; }

        /// <summary>
        /// Стиль приложения
        /// </summary>
        [DataMember]
        public string ApplicationStyle { get; set; }

        /// <summary>
        /// Реальный IP
        /// </summary>
        public string Ip { get; set; }

        /// <summary>
        /// Идентификатор тарифа
        /// </summary>
        [DataMember]
        public string SystemName { get; set; }

        /// <summary>
        /// Отдельный идентификатор для проверки AUTH-токена после первого логина
        /// </summary>
        [DataMember]
        public string CustomerCode { get; set; }

        /// <summary>
        /// Отдельное поле для возможности задания различных серверов в одном запросе
        /// </summary>
        public ApiContext ApiContext { get; set; }

        /// <summary>
        /// Тип входа под пользователем (auth интегратор, userapi и т.д.)
        /// </summary>
        public int? UserActionType { get; set; }

        /// <summary>
        /// These lower-case names match the OAuth 2.0 authorization request parameters
        /// response_type, client_id, redirect_uri and scope. Renaming them changes the names used
        /// on the wire.
        /// </summary>
        [DataMember]
        public string response_type { get; set; }

        /// <summary>
        /// Идентификатор клиента.
        /// </summary>
        [DataMember]
        public string client_id { get; set; }

        [DataMember]
        public string redirect_uri { get; set; }

        [DataMember]
        public string scope { get; set; }

    }
}
