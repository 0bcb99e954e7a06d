/*
 * Holds the portal's JSON token response; GetAccessToken keeps only accessToken and expiresIn from
 * it.
 */
namespace TORTELIO.Storage.Server.Services.Impl.Auth.Etd
{
    public sealed class GasuAccessToken
    {
        public string refreshToken { get; set; }
        public string accessToken { get; set; }
        public string tokenType { get; set; }
        public int expiresIn { get; set; }
        public string scope { get; set; }
    }
}
