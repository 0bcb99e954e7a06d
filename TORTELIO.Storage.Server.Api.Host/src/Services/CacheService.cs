/*
 * Wraps two injected caches, one of users keyed by numeric id and one of authentication tickets
 * keyed by string; removing a user deletes just that user's entry.
 */
using Microsoft.AspNetCore.Authentication;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Services;

namespace TORTELIO.Storage.Server.Api.Host.Services
{
    public sealed class CacheService : ICacheService
    {
        private readonly ICache<long, User> _cacheUser;

        private readonly ICache<string, AuthenticationTicket> _cacheTicket;

        public CacheService(ICache<long, User> cacheUser, ICache<string, AuthenticationTicket> cacheTicket)
        {
            _cacheUser = cacheUser;
            _cacheTicket = cacheTicket;
        }

        public void RemoveUser(long userId)
        {
            // The ticket cache is left untouched here.
            _cacheUser.Delete(userId);
        }
    }
}
