/*
 * Pairs an access token with its refresh token in one request body.
 */
namespace TORTELIO.Storage.Server.Api.Host.Models.Auth
{
    public class RefershTokenRequest
    {
        public string Token { get; set; }
        public string RefreshToken { get; set; }   
    }
}
