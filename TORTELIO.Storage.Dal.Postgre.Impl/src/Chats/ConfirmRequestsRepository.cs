/*
 * Persists confirmation requests in the ConfirmRequests table, keyed by a NameKey type plus either
 * a HashKey or a UserId. Add inserts a row. The Get overloads look requests up by hash, user or
 * customer, and most of them skip rows whose Expired is already past the database's UTC clock; a
 * null Expired never lapses. GetAndDelete reads a live row and then deletes the matching rows on
 * the same connection, so a request is consumed once. Clear deletes without reading, and Update
 * rewrites the value and expiry by hash. Every method opens and disposes its own connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using TORTELIO.Storage.Server.Contracts.Chat.Entities;
using TORTELIO.Storage.Server.Contracts.Chat.Repositories;
using TORTELIO.Storage.Server.Contracts.Chat.V2;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts.Messages;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Users;
using TORTELIO.Storage.Server.Dal;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Chats
{
    public sealed class ConfirmRequestsRepository : RepositoryBase, IConfirmRequestsRepository
    {
        public ConfirmRequestsRepository(IConnectionProvider connectionProvider) : base(connectionProvider,
            ConstsRepositories.R7StorageServerConnection)
        {
        }

        /// <summary>
        /// Created is stamped from the application's UTC clock rather than taken from value. Expiry
        /// checks elsewhere compare against the database's timezone('utc', now()).
        /// </summary>
        public void Add(ConfirmRequestsAdd value)
        {
            var sql =
                @"INSERT INTO public.""ConfirmRequests"" (""Created"", ""UserId"", ""NameKey"", ""HashKey"", ""Value"",  ""Expired"",""CustomerId"")    VALUES (:Created, :UserId, :NameKey, :HashKey, :Value, :Expired, :CustomerId) ";
            using (var connection = GetConnection())
            {
                connection.Execute(sql, new
                {
                    Created = DateTime.UtcNow,
                    UserId = value.UserId,
                    NameKey = value.NameKey,
                    HashKey = value.HashKey,
                    Value = value.Value,
                    Expired = value.Expired,
                    CustomerId = value.CustomerId
                }, commandType: CommandType.Text);
            }
        }

        /// <summary>
        /// Removes every request of this type for the user, whatever its hash or expiry.
        /// </summary>
        public void Clear(ConfirmRequestClear value)
        {
            var sql = @"DELETE FROM  public.""ConfirmRequests""  WHERE ""NameKey"" = :NameKey   AND ""UserId"" = :UserId";
            using (var connection = GetConnection())
            {
                connection.Execute(sql, new
                {
                    NameKey = value.NameKey,
                    UserId = value.UserId
                }, commandType: CommandType.Text);
            }
        }

        /// <summary>
        /// Removes all rows with this type and hash, whether expired or not.
        /// </summary>
        public void Clear(string nameKey, string hashKey)
        {
            var sql =
                @"DELETE FROM public.""ConfirmRequests""   WHERE ""NameKey"" =  :NameKey    AND ""HashKey"" =  :HashKey ";
            using (var connection = GetConnection())
            {
                var dynamicParameters = new DynamicParameters();
                dynamicParameters.Add("NameKey", nameKey);
                dynamicParameters.Add("HashKey", hashKey);

                connection.Execute(sql, dynamicParameters, commandType: CommandType.Text);
            }
        }

        /// <summary>
        /// A null user id yields an empty list without a query; otherwise the call goes to the list
        /// overload with a single id.
        /// </summary>
        public IEnumerable<NotApproved> Get(long? userId)
        {
            if (userId == null)
            {
                return new List<NotApproved>();
            }

            return Get(new[] {userId.Value});
        }

        /// <summary>
        /// Null or empty input returns an empty list before any SQL is built, so the IN clause
        /// below is never empty.
        /// </summary>
        public IEnumerable<NotApproved> Get(IEnumerable<long> userIds)
        {
            if (userIds == null)
            {
                return new List<NotApproved>();
            }

            if (userIds.Any() == false)
            {
                return new List<NotApproved>();
            }

            // The ids are joined into a literal list, so ids 5 and 7 become IN (5,7) in the SQL
            // text.
            var userIdsStr = string.Join(",", userIds);
            // DISTINCT collapses repeated (UserId, Type, Value) rows. NameKey is returned as Type,
            // and requests of the ResetPasword and UndoChangeEmail kinds are excluded by their
            // enum names.
            var sql = @"SELECT DISTINCT ""UserId"", t.""NameKey"" AS ""Type"", t.""Value"" FROM public.""ConfirmRequests"" AS t " +
                   $@"  WHERE ""UserId"" IN ({userIdsStr})  AND ""NameKey"" NOT IN(:ResetPasword, :UndoChangeEmail) AND (""Expired"" IS NULL OR ""Expired"" > timezone('utc', now()) )";
            using (var connection = GetConnection())
            {
                // Dapper buffers Query results by default, so the rows are read before the
                // connection is disposed.
                return connection.Query<NotApproved>(sql, new
                {
                    ResetPasword = ConfirmRequestKeyEnum.ResetPasword.ToString(),
                    UndoChangeEmail = ConfirmRequestKeyEnum.UndoChangeEmail.ToString(),
                }, commandType: CommandType.Text);
            }
        }

        /// <summary>
        /// Finds a request by type and hash and returns null when none is found.
        /// </summary>
        public ConfirmRequestEntity Get(string nameKey, string hashKey, bool withExpired = false)
        {
            var sql =
                @"SELECT ""UserId"",""Value"", ""Expired"", ""CustomerId"", ""HashKey"" FROM public.""ConfirmRequests""     WHERE ""NameKey"" = :NameKey  AND ""HashKey"" = :HashKey";
            // With withExpired true, neither the expiry filter nor LIMIT is appended. Every
            // matching row comes back and FirstOrDefault takes whichever one the database returns
            // first.
            if (!withExpired)
            {
                sql += @"   AND (""Expired"" IS NULL OR ""Expired"" > timezone('utc', now())) LIMIT(1)";
            }

            using (var connection = GetConnection())
            {
                return connection.Query<ConfirmRequestEntity>(sql, new
                {
                    NameKey = nameKey,
                    HashKey = hashKey
                }, commandType: CommandType.Text).FirstOrDefault();
            }
        }

        /// <summary>
        /// Returns the newest live request of this type for the user. HashKey is aliased to Value,
        /// so callers read the hash from the Value property.
        /// </summary>
        public ConfirmRequestEntity Get(string nameKey, long userId)
        {
            var sql = @"SELECT ""UserId"",""HashKey"" as Value FROM public.""ConfirmRequests"" WHERE ""NameKey"" = :NameKey AND ""UserId"" = :UserId AND (""Expired"" IS NULL OR ""Expired"" > timezone('utc', now())) ORDER BY ""Created"" DESC LIMIT 1";

            using (var connection = GetConnection())
            {
                return connection.Query<ConfirmRequestEntity>(sql, new
                {
                    NameKey = nameKey,
                    UserId = userId,
                }, commandType: CommandType.Text).FirstOrDefault();
            }
        }

        /// <summary>
        /// There is no expiry filter, so expired requests for the customer are included. ToList
        /// materialises the rows while the connection is open.
        /// </summary>
        public IEnumerable<ConfirmRequestEntity> Get(string nameKey, int customerId)
        {
            var sql =
                @"SELECT ""UserId"", ""NameKey"", ""HashKey"", ""Value"",  ""Expired"",""CustomerId"" FROM public.""ConfirmRequests"" WHERE ""NameKey"" =  :nameKey AND ""CustomerId"" = :customerId";
            using (var connection = GetConnection())
            {
                return connection.Query<ConfirmRequestEntity>(sql, new
                {
                    nameKey = nameKey,
                    customerId = customerId
                }, commandType: CommandType.Text).ToList();
            }
        }

        /// <summary>
        /// Like the hash lookup, but returns every live match, with only UserId and Value filled.
        /// </summary>
        public IEnumerable<ConfirmRequestEntity> GetAll(string nameKey, string hashKey)
        {
            var sql =
                @"SELECT ""UserId"",""Value"" FROM public.""ConfirmRequests""    WHERE ""NameKey"" =  :NameKey   AND ""HashKey"" = :HashKey AND (""Expired"" IS NULL OR ""Expired"" > timezone('utc', now()) )";
            using (var connection = GetConnection())
            {
                return connection.Query<ConfirmRequestEntity>(sql, new
                {
                    NameKey = nameKey,
                    HashKey = hashKey
                }, commandType: CommandType.Text);
            }
        }

        /// <summary>
        /// Consumes a request by type and hash: it returns the live row's UserId and Value, or
        /// null.
        /// </summary>
        public ConfirmRequestEntity GetAndDelete(string nameKey, string hashKey)
        {
            using (var connection = GetConnection())
            {
                var sql =
                    @"SELECT ""UserId"",""Value"" FROM public.""ConfirmRequests""     WHERE ""NameKey"" =:NameKey  AND ""HashKey"" =:HashKey  AND (""Expired"" IS NULL OR ""Expired"" > timezone('utc', now()) )";
                var result = connection.Query<ConfirmRequestEntity>(sql, new
                {
                    NameKey = nameKey,
                    HashKey = hashKey
                }, commandType: CommandType.Text).FirstOrDefault();
                // The delete runs only when a live row with a non-null Value was found; a row
                // whose Value is null is returned but kept. The DELETE has no expiry filter, so it
                // also removes expired rows with the same type and hash.
                if (result?.Value != null)
                {
                    connection.Execute(
                        @" DELETE FROM public.""ConfirmRequests"" WHERE ""NameKey"" = :NameKey AND ""HashKey"" = :HashKey  ",
                        new
                        {
                            NameKey = nameKey,
                            HashKey = hashKey
                        }, commandType: CommandType.Text);
                }

                if (result == null)
                {
                    return null;
                }

                // A fresh entity carries only UserId and Value back to the caller.
                return new ConfirmRequestEntity {UserId = result.UserId, Value = result.Value};
            }
        }

        /// <summary>
        /// Same consume pattern keyed by user, and it also returns Expired.
        /// </summary>
        public ConfirmRequestEntity GetAndDelete(string nameKey, long userId)
        {
            using (var connection = GetConnection())
            {
                var sql =
                    @"SELECT  ""UserId"",""Value"", ""Expired"" FROM public.""ConfirmRequests""   WHERE ""NameKey"" =  :NameKey  AND ""UserId"" = :UserId   AND (""Expired"" IS NULL OR ""Expired"" > timezone('utc', now()) )";
                var result = connection.Query<ConfirmRequestEntity>(sql, new
                {
                    NameKey = nameKey,
                    UserId = userId
                }, commandType: CommandType.Text).FirstOrDefault();
                // The DELETE removes every row of this type for the user, not just the one
                // returned.
                if (result?.Value != null)
                {
                    connection.Execute(
                        @"DELETE FROM public.""ConfirmRequests""  WHERE ""NameKey"" =:NameKey   AND ""UserId"" = :UserId",
                        new
                        {
                            NameKey = nameKey,
                            UserId = userId
                        }, commandType: CommandType.Text);
                }

                if (result == null)
                {
                    return null;
                }

                return new ConfirmRequestEntity {UserId = result.UserId, Value = result.Value, Expired = result.Expired};
            }
        }

        /// <summary>
        /// Rows are matched on HashKey alone, so every row sharing the hash is updated whatever its
        /// NameKey.
        /// </summary>
        public void Update(ConfirmRequestEntity entity)
        {
            var sql =
                @"UPDATE public.""ConfirmRequests"" SET ""Value"" = :Value, ""Expired"" = :Expired  WHERE ""HashKey"" = :HashKey";
            using (var connection = GetConnection())
            {
                connection.Query(sql, new
                {
                    Value = entity.Value,
                    Expired = entity.Expired,
                    HashKey = entity.HashKey
                }, commandType: CommandType.Text, buffered: true);
            }
        }
    }
}
