/*
 * Access token store contract: look tokens up by id, token or refresh token; add, update and
 * delete them; expire a user's active tokens; and read the last login.
 */
using System;
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Dal.Auth
{
    public interface IAccessTokenRepository
    {
        AccessToken Get(long id);

        AccessToken Get(string token);

        AccessToken GetByRefreshToken(string token);

        long? Add(AccessToken token);

        bool Update(AccessToken token);

        bool Delete(int id);

        /// <summary>
        /// Delete(int) removes one token by id and returns a bool, while Delete(long) acts on a
        /// user and returns nothing. An int argument binds to the first overload and a long
        /// argument to the second.
        /// </summary>
        bool Delete(string token);

        void Delete(long userId);

        void MarkActiveTokensAsExpired(long userId);

        void MarkActiveTokensAsExpired(IEnumerable<long> ids);

        DateTime? GetLastUserLogin(long userId);

        IEnumerable<AccessToken> GetActiveTokens(long userId);
    }
}
