/*
 * Two auth carriers: one holds a user's id, integer state and type codes, login and jabber id; the
 * other pairs an auth token and refresh token with a user id and optional device id.
 */
namespace TORTELIO.Storage.Server.Contracts.Services.Entities
{
    public class UserAuthData
    {
        public long Id { get; set; }

        public int UserState { get; set; }

        public int Type { get; set; }

        public string Login { get; set; }

        /// <summary>
        /// jabber id. Consist off Login@Domain
        /// </summary>
        public string Jid { get; set; }
    }

    public class GetAuthTokenRefreshData
    {
        public string AuthToken { get; set; }

        public string RefreshToken { get; set; }

        public long UserId { get; set; }

        public long? DeviceId { get; set; }
    }
}
