/*
 * Bundles an AccessToken with its associated User and Device objects in one result.
 */
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Contracts.Services.Entities
{
    public sealed class AuthTokenInfo
    {
        public AccessToken Token { get; set; }

        public User User { get; set; }

        public Device Device { get; set; }
    }
}
