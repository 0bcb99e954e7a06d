/*
 * Plain data holders for an OAuth sign-in: the token from a code exchange, the user's profile, and
 * the final result. That result pairs a redirect, the application's own AuthTokenEntity and a
 * domain with the provider's access token and an error string.
 */
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;

namespace TORTELIO.Storage.Server.Services.Auth.Etd
{
    public sealed class OAuthAuthResponse
    {
        public string RedirectUrl { get; set; }

        public AuthTokenEntity Token { get; set; }

        public string Domain { get; set; }

        /// <summary>
        /// Holds the provider's token next to the application's own Token, so callers get both from
        /// one response.
        /// </summary>
        public OAuthAccessToken EtdAccessToken { get; set; }

        public string Error { get; set; }
    }

    public sealed class OAuthAccessToken
    {
        public string AccessToken { get; set; }

        public string TokenType { get; set; }

        public int ExpiresIn { get; set; }

        public string Scope { get; set; }
    }

    public sealed class OAuthUserInfo
    {
        public string Sub { get; set; }

        public bool IsEmailVerified { get; set; }

        public string Gender { get; set; }

        public string EsiaIdentifier { get; set; }

        public string FirstName { get; set; }

        public string PreferredUsername { get; set; }

        public string MiddleName { get; set; }

        public string Surname { get; set; }

        public string Locale { get; set; }

        public string FamilyName { get; set; }
        public string Email { get; set; }

        /// <summary>
        /// Numeric id kept alongside the string Sub from the profile.
        /// </summary>
        public long EtdId { get; set; }
    }
}
