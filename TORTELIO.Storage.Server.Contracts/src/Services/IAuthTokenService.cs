using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Contracts.Services.Entities;
using TORTELIO.Storage.Server.Contracts.V2.Auth;

namespace TORTELIO.Storage.Server.Contracts.Services
{
    /// <summary>
    /// Интерфейс работ с данными токена авторизации
    /// </summary>
    public interface IAuthTokenService
    {
        /// <summary>
        /// Разлогинить всех пользователей по токену.
        /// </summary>
        /// <param name="token">Авторизационный токен</param>
        void Logout(string token);
        
        /// <summary>
        /// Получить информаицю по токену авторизации.
        /// Продлевает время для авторизации.
        /// </summary>
        /// <param name="token">Авторизационный токен</param>
        /// <returns>Данные токена авторизации</returns>
        AccessToken GetValidToken(string token, System.TimeSpan expirationInterval);
        
        /// <summary>
        /// Получить информаицю по токену авторизации.
        /// Не продлевает время для авторизации.
        /// </summary>
        /// <param name="token">Авторизационный токен</param>
        /// <returns>Данные токена авторизации</returns>
        AccessToken GetValidToken(string token);

        /// <summary>
        /// Получить полную информаицю по токену авторизации.
        /// Продлевает время для авторизации.
        /// </summary>
        /// <param name="token">Авторизационный токен</param>
        /// <returns>Данные токена авторизации</returns>
        AuthTokenInfo GetAuthValidToken(string token);

        /// <summary>
        /// Получить полную информаицю по токену авторизации.
        /// Продлевает время для авторизации.
        /// </summary>
        /// <param name="token">Авторизационный токен</param>
        /// <returns>Данные токена авторизации</returns>
        AuthTokenInfo GetAuthValidToken(string token, System.TimeSpan expirationInterval);

        /// <summary>
        /// Авторизация пользователя по логину или номеру.
        /// </summary>
        /// <param name="credentials">Данные для авторизации пользователя</param>
        /// <returns>Данные токена авторизации</returns>
        AuthTokenEntity Login(ILoginCredentials credentials);

        /// <summary>
        /// Авторизация по номеру телефона
        /// </summary>
        /// <param name="user">Пользователь</param>
        /// <param name="device">Устройство</param>
        /// <returns>Данные токена авторизации</returns>
        AuthTokenEntity LoginSms(User user, Device device);

        /// <summary>
        /// Получить информацию по токену авторизации пользователя.
        /// Создаёт новый токен.
        /// </summary>
        /// <param name="user">Пользователь Credentials.UserName NotNull.</param>
        /// <param name="device">Необходимо указать устройство</param>
        AuthTokenEntity GetAuthTokenEntity(User user, Device device, string ip = "", string systemName = "");
        
        /// <summary>
        /// Обновление токена авторизации. OAuth 2.0
        /// </summary>
        /// <param name="req">Данные авторизации</param>
        /// <returns>Авторизационная инфа</returns>
        AuthTokenEntity GetAuthTokenRefresh(GetAuthTokenRefreshData req);

        /// <summary>
        /// Авторизация несколько раз.
        /// </summary>
        /// <param name="credentials">Данные авторизации</param>
        /// <returns>Информация об авторизации</returns>
        AuthTokenEntity MultiLogin(ILoginCredentials credentials);

        /// <summary>
        /// Авторизация несколько раз.
        /// Для соответствия стандарту OAUTH
        /// </summary>
        /// <param name="credentials">Данные авторизации</param>
        /// <param name="application">Приложение</param>
        /// <returns>Информация об авторизации</returns>
        AccessToken MultiLoginAuth20(ILoginCredentials credentials, Application application);
    }
}
