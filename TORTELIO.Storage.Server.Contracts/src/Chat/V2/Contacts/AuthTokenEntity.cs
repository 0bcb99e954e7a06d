/*
 * Describes an auth and refresh token pair with its owner id, expiry and type, plus a sealed
 * subtype that adds a row id, the user object and a client hash.
 */
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts
{
    public sealed class AuthTokenEntity : AuthTokenEntityBase
    {
        public long Id { get; set; }

        public TORTELIO.Storage.Server.Contracts.Models.User User { get; set; }

        public string ClientHash { get; set; }
    }

    public class AuthTokenEntityBase
    {
        public string AuthToken { get; set; }

        public string RefreshToken { get; set; }

        public long? UserId { get; set; }
        public System.DateTime ExpiredAt { get; set; }
        public string Type { get; set; }

        /// <summary>
        /// Returns a new base-type instance with the five base fields copied; called on an
        /// AuthTokenEntity it drops Id, User and ClientHash, since the result is never the subtype.
        /// </summary>
        public AuthTokenEntityBase Clone()
        {
            return new AuthTokenEntityBase
            {
                AuthToken = AuthToken,
                RefreshToken = RefreshToken,
                UserId = UserId,
                ExpiredAt = ExpiredAt,
                Type = Type
            };
        }
    }
}
