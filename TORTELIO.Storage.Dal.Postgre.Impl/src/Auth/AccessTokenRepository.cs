/*
 * Reads and writes rows of the AccessTokens table through Dapper, opening a connection from the
 * base class for each call and disposing it before the call returns. The three lookups pass their
 * SQL and parameters to a private Get helper, which returns the first matching row or the default
 * when nothing matches. The by-id and by-token deletes go through a private Delete helper that
 * reports whether any row was removed. Expiry is done by moving ExpiredAt to the current UTC time
 * rather than deleting rows. A token counts as active only while its Status is Active and its
 * ExpiredAt is later than now.
 */
using Dapper;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Dal.Auth;
using System;
using System.Collections.Generic;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Auth
{
    public class AccessTokenRepository : RepositoryBase, IAccessTokenRepository, IUserSessionRepository, IConnectionRepository
    {
        /// <summary>
        /// Every query here runs on the connection named by
        /// ConstsRepositories.R7StorageServerConnection.
        /// </summary>
        public AccessTokenRepository(IConnectionProvider connectionProvider) : base(connectionProvider, ConstsRepositories.R7StorageServerConnection)
        {

        }

        public AccessToken Get(long id)
        {
            return Get(@"SELECT ""Id"", ""UserId"", ""ApplicationId"", ""DeviceId"", ""Status"", ""Token"", ""RefreshToken"", ""ExpiredAt"" FROM public.""AccessTokens"" WHERE ""Id""=:Id LIMIT 1",
                new { Id = id });
        }

        public AccessToken Get(string token)
        {
            return Get(@"SELECT ""Id"", ""UserId"", ""ApplicationId"", ""DeviceId"", ""Status"", ""Token"", ""RefreshToken"", ""ExpiredAt"" FROM public.""AccessTokens"" WHERE ""Token""=:Token LIMIT 1",
                new { Token = token });
        }

        public AccessToken GetByRefreshToken(string token)
        {
            return Get(@"SELECT ""Id"", ""UserId"", ""ApplicationId"", ""DeviceId"", ""Status"", ""Token"", ""RefreshToken"", ""ExpiredAt"" FROM public.""AccessTokens"" WHERE ""RefreshToken""=:Token LIMIT 1",
                new { Token = token });
        }


        /// <summary>
        /// LIMIT 1 keeps the database from returning more than one row, and QueryFirstOrDefault
        /// yields the default value when no row matches.
        /// </summary>
        AccessToken Get(string sql, object param)
        {
            using (var connection = GetConnection())
            {
                return connection.QueryFirstOrDefault<AccessToken>(sql, param);
            }
        }

        /// <summary>
        /// Id is left out of the column list so the database assigns it. RETURNING hands it back
        /// through ExecuteScalar, and token.Id itself is not set.
        /// </summary>
        public long? Add(AccessToken token)
        {
            using (var connection = GetConnection())
            {
                return connection.ExecuteScalar<long>(
                    @"INSERT INTO public.""AccessTokens""(""UserId"", ""ApplicationId"", ""DeviceId"", ""Status"", ""Token"", ""RefreshToken"", ""ExpiredAt"")" +
                    @" VALUES (:UserId, :ApplicationId, :DeviceId, :Status, :Token,:RefreshToken, :ExpiredAt) " +
                    @" RETURNING ""Id"";", token);
            }
        }


        /// <summary>
        /// Rewrites every column except ApplicationId, matching on Id. The result is false when no
        /// row has that Id.
        /// </summary>
        public bool Update(AccessToken token)
        {
            using (var connection = GetConnection())
            {
                return connection.Execute(
                    @"UPDATE public.""AccessTokens"" SET ""UserId"" = :UserId, ""DeviceId"" = :DeviceId, ""Status""= :Status, ""Token"" = :Token, ""RefreshToken"" =:RefreshToken, ""ExpiredAt"" =:ExpiredAt " +
                    @"WHERE ""Id"" = :Id",
                    token) > 0;
            }
        }

        /// <summary>
        /// This overload takes an int; a call with a long argument binds to the by-user overload
        /// below instead.
        /// </summary>
        public bool Delete(int id)
        {
            return Delete(@"DELETE FROM public.""AccessTokens"" WHERE ""Id"" = :Id", new { Id = id });
        }

        /// <summary>
        /// Only the user's Active tokens are removed. The status value is written into the SQL as
        /// the enum's integer.
        /// </summary>
        public void Delete(long userId)
        {
            var sql = @"DELETE FROM public.""AccessTokens"" WHERE ""UserId"" = :userId" + $@" AND ""Status"" = {(int) AccessTokenStatus.Active}";
            Delete(sql, new {userId});
        }

        public bool Delete(string token)
        {
            return Delete(@"DELETE FROM public.""AccessTokens"" WHERE ""Token"" = :Token", new { Token = token });
        }

        /// <summary>
        /// The ExpiredAt &gt; now filter leaves tokens that have already expired at their original
        /// time. For example, a token expiring tomorrow is cut to now, while one that expired
        /// yesterday keeps yesterday's time. Status is not changed.
        /// </summary>
        public void MarkActiveTokensAsExpired(long userId)
        {
            using (var connection = GetConnection())
            {
                connection.Execute(@"UPDATE public.""AccessTokens"" SET ""ExpiredAt"" = :now WHERE ""UserId"" = :userId" +
                                   @" AND ""Status"" = :status AND ""ExpiredAt"" > :now", new { now = DateTime.UtcNow, userId, status = AccessTokenStatus.Active });

            }
        }

        private bool Delete(string sql, object param)
        {
            using (var connection = GetConnection())
            {
                return connection.Execute(sql, param) > 0;
            }
        }

        /// <summary>
        /// Takes the newest Timestamp among all of the user's tokens, whatever their status.
        /// Returns null when the user has no tokens.
        /// </summary>
        public DateTime? GetLastUserLogin(long userId)
        {
            using (var connection = GetConnection())
            {
                return connection.QueryFirstOrDefault<DateTime?>(@"SELECT ""Timestamp"" FROM public.""AccessTokens"" WHERE ""UserId"" = :userId ORDER BY ""Timestamp"" DESC LIMIT 1", new { userId });
            }
        }

        /// <summary>
        /// Dapper buffers the result by default, so the rows are read before the connection is
        /// disposed.
        /// </summary>
        public IEnumerable<AccessToken> GetActiveTokens(long userId)
        {
            using (var connection = GetConnection())
            {
                return connection.Query<AccessToken>(GetActiveTokensQuery, new {userId, now = DateTime.UtcNow});
            }
        }

        /// <summary>
        /// Unlike the single-token lookups, this also selects Ip, SystemName and Timestamp.
        /// </summary>
        private static readonly string GetActiveTokensQuery =
            @"SELECT ""Id"", ""UserId"", ""ApplicationId"", ""DeviceId"", ""Status"", ""Token"", ""RefreshToken"", ""ExpiredAt"", ""Ip"", ""SystemName"", ""Timestamp"" " +
            @"FROM public.""AccessTokens"" WHERE ""UserId"" = :userId AND ""ExpiredAt"" > :now " +
            $@"AND ""Status"" = {(int) AccessTokenStatus.Active}";

        /// <summary>
        /// The ids are joined into the IN list, so {3, 7} becomes IN (3,7). Callers need to pass at
        /// least one id, since an empty sequence gives IN (), which PostgreSQL does not accept.
        /// Unlike the by-user overload, there is no filter on Status or on ExpiredAt.
        /// </summary>
        public void MarkActiveTokensAsExpired(IEnumerable<long> ids)
        {
            var sql = @"UPDATE public.""AccessTokens"" SET ""ExpiredAt"" = :now WHERE ""Id"" IN (" + string.Join(',', ids) + ")";
            using (var connection = GetConnection())
            {
                connection.Execute(sql, new {now = DateTime.UtcNow});
            }
        }
    }
}
