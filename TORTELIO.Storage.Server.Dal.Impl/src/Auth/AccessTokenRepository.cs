/*
 * Reads and writes rows of the AccessTokens table through Dapper. Each method opens its own
 * connection from the base class and disposes it before returning. Lookups by id, token or refresh
 * token share a private helper that maps the first row to an AccessToken, and the id and token
 * deletes share one that reports whether a row went away. A user's active tokens can be ended in
 * two ways: Delete(long) removes their rows, while MarkActiveTokensAsExpired moves their expiry to
 * the current UTC time, which stops GetActiveTokens from returning them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using Dapper;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Auth;


namespace TORTELIO.Storage.Server.Dal.Impl.Auth
{
    public class AccessTokenRepository : RepositoryBase, IAccessTokenRepository
    {
        public AccessTokenRepository()
            : base(ConstsRepositories.R7StorageServerConnection)
        {
        }

        public AccessToken Get(long id)
        {
            return Get("SELECT TOP (1) [Id], [UserId], [ApplicationId], [DeviceId], [Status], [Token], [RefreshToken], [ExpiredAt], [Ip], [SystemName] FROM [dbo].[AccessTokens] WHERE [Id]=@Id", new { Id = id });
        }

        public AccessToken Get(string token)
        {
            return Get("SELECT TOP (1) [Id], [UserId], [ApplicationId], [DeviceId], [Status], [Token], [RefreshToken], [ExpiredAt], [Ip], [SystemName] FROM [dbo].[AccessTokens] WHERE [Token]=@Token", new { Token = token });
        }

        public AccessToken GetByRefreshToken(string token)
        {
            return Get("SELECT TOP (1) [Id], [UserId], [ApplicationId], [DeviceId], [Status], [Token], [RefreshToken], [ExpiredAt] FROM [dbo].[AccessTokens] WHERE [RefreshToken]=@Token", new { Token = token });
        }

        /// <summary>
        /// Deletes only the user's active tokens.
        /// </summary>
        public void Delete(long userId)
        {
            // The status is sent as its int value, so rows with any other status are kept.
            using (var connection = GetConnection())
                connection.Execute("DELETE FROM [dbo].[AccessTokens] WHERE [UserId] = @userId AND [Status] = @status", new { userId, status = (int)AccessTokenStatus.Active });
        }

        /// <summary>
        /// The result is buffered and FirstOrDefault is applied, so a missing row gives null rather
        /// than an exception.
        /// </summary>
        private AccessToken Get(string sql, object param)
        {
            using (var connection = GetConnection())
            {
                return connection.Query<AccessToken>(sql, param, buffered: true).FirstOrDefault();
            }
        }

        public long? Add(AccessToken token)
        {
            using (var connection = GetConnection())
            {
                return connection.ExecuteScalar<long?>("INSERT INTO [dbo].[AccessTokens]([UserId], [ApplicationId], [DeviceId], [Status], [Token], [RefreshToken], [ExpiredAt], [Ip], [SystemName]) VALUES (@UserId, @ApplicationId, @DeviceId, @Status, @Token, @RefreshToken, @ExpiredAt, @Ip, @SystemName); SELECT @@identity;", token);
            }
        }

        /// <summary>
        /// Only the listed columns are overwritten, so ApplicationId, Ip and SystemName keep their
        /// stored values. The method returns false when no row has token.Id.
        /// </summary>
        public bool Update(AccessToken token)
        {
            using (var connection = GetConnection())
            {
                return (connection.Execute("UPDATE [dbo].[AccessTokens] SET [UserId] = @UserId, [DeviceId] = @DeviceId, [Status] = @Status, [Token] = @Token, [RefreshToken] = @RefreshToken, [ExpiredAt] = @ExpiredAt WHERE [Id] = @Id", token) > 0);
            }
        }

        public bool Delete(int id)
        {
            return Delete("DELETE FROM [dbo].[AccessTokens] WHERE [Id] = @Id", new { Id = id });
        }

        public bool Delete(string token)
        {
            return Delete("DELETE FROM [dbo].[AccessTokens] WHERE [Token] = @Token", new { Token = token });
        }

        /// <summary>
        /// Only active tokens that are still valid (ExpiredAt &gt; now) are touched, so rows that
        /// have already expired keep their original time. A single now value feeds both the SET and
        /// the WHERE clause.
        /// </summary>
        public void MarkActiveTokensAsExpired(long userId)
        {
            using (var connection = GetConnection())
            {
                connection.Execute("UPDATE [dbo].[AccessTokens] SET [ExpiredAt] = @now WHERE [UserId] = @userId AND [Status] = @status AND [ExpiredAt] > @now", new
                {
                    now = DateTime.UtcNow,
                    userId,
                    status = AccessTokenStatus.Active
                }, commandType: CommandType.Text);
            }
        }

        private bool Delete(string sql, object param)
        {
            using (var connection = GetConnection())
            {
                return (connection.Execute(sql, param) > 0);
            }
        }

        /// <summary>
        /// The newest Timestamp among all of the user's tokens, of any status, is taken as the last
        /// login. The result is null when the user has no tokens.
        /// </summary>
        public DateTime? GetLastUserLogin(long userId)
        {
            var querry = @"SELECT TOP 1 Timestamp FROM [dbo].[AccessTokens] with(nolock) WHERE userId = @userId ORDER BY Timestamp DESC";

            using (var connection = GetConnection())
            {
                return connection.Query<DateTime?>(querry, new
                {
                    userId
                }, buffered: true, commandType: CommandType.Text).FirstOrDefault();
            }
        }

        /// <summary>
        /// The Active status is written into the SQL text as its integer, while the user id and the
        /// current UTC time are bound as parameters. A token counts as active only while ExpiredAt
        /// is later than now.
        /// </summary>
        public IEnumerable<AccessToken> GetActiveTokens(long userId)
        {
            var querry = @"	SELECT [Id], [UserId], [ApplicationId], [DeviceId], [Status], [Token], [RefreshToken], [ExpiredAt], [Ip], [SystemName], [Timestamp] " +
                string.Format("FROM [dbo].[AccessTokens] wiht(nolock) WHERE [UserId]=@UserId AND [ExpiredAt] > @now AND [Status] = {0}", (int)AccessTokenStatus.Active);

            using (var connection = GetConnection())
            {
                return connection.Query<AccessToken>(querry, new { userId, now = DateTime.UtcNow }, buffered: true, commandType: CommandType.Text);
            }
        }

        /// <summary>
        /// ToLongIds packs the ids into a table parameter that the IN subquery reads. Neither
        /// status nor current expiry is checked, so every listed row gets ExpiredAt = now.
        /// </summary>
        public void MarkActiveTokensAsExpired(IEnumerable<long> ids)
        {
            using (var connection = GetConnection())
            {
                connection.Execute("UPDATE [dbo].[AccessTokens] SET [ExpiredAt] = @now WHERE Id IN (SELECT Id FROM @ids)", new
                {
                    now = DateTime.UtcNow,
                    ids = ids.ToLongIds(x => x)
                }, commandType: CommandType.Text);
            }
        }
    }
}
