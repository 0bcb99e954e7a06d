/*
 * Access and refresh JWTs returned together by a refresh.
 */
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;

namespace TORTELIO.Storage.Server.Services.Impl.Auth
{
    public class TokenPair
    {
        public string AccessToken { get; set; }
        
        public string RefreshToken { get; set; }
    }
}
