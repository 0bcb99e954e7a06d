/*
 * Keeps each user's favourite entities, tagged by a favourite type stored as an integer. Adding
 * skips pairs that are already stored. Removal works by user and type, by type across all users,
 * or for all of a user's rows, and reads return a user's rows with or without a type filter.
 */
using System.Collections.Generic;
using System.Linq;
using Dapper;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Dal.Entities;
using TORTELIO.Storage.Server.Dal.Favorites;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Favorites
{
    /// <summary>
    /// PostgreSQL twin of the T-SQL UserFavoriteRepository: a user's favourite entities (table
    /// UserFavorites).
    /// </summary>
    public sealed class UserFavoriteRepository : RepositoryBase, IUserFavoriteRepository
    {
        /// <summary>
        /// The query already ends in the user filter, so Get appends its type condition with AND
        /// rather than WHERE.
        /// </summary>
        private const string Select = @"SELECT ""Id"",""EntityId"",""Type"",""UserId"",""Timestamp"" FROM public.""UserFavorites"" WHERE ""UserId""=:userId";

        public UserFavoriteRepository(IConnectionProvider connectionProvider)
            : base(connectionProvider, ConstsRepositories.R7StorageServerConnection)
        {
        }

        /// <summary>
        /// Entities already in the user's favourites of that type are skipped.
        /// </summary>
        public void Add(long[] ids, long userId, FavoriteTypes type)
        {
            using var connection = GetConnection();
            // The NOT EXISTS test sees only rows stored before the statement, so an id repeated in
            // the array is inserted twice. An empty array is not checked for here; it inserts
            // nothing but still opens a connection.
            connection.Execute(@"INSERT INTO public.""UserFavorites"" (""EntityId"",""Type"",""UserId"") SELECT e.id, :type, :userId FROM unnest(:entityIds) AS e(id)
                WHERE NOT EXISTS (SELECT 1 FROM public.""UserFavorites"" uf WHERE uf.""EntityId""=e.id AND uf.""Type""=:type AND uf.""UserId""=:userId)", new { entityIds = ids, type = (int)type, userId });
        }

        public void Remove(long[] ids, long userId, FavoriteTypes type)
        {
            // When FastAny reports false, the method returns before a connection is opened.
            if (!ids.FastAny())
                return;
            using var connection = GetConnection();
            connection.Execute(@"DELETE FROM public.""UserFavorites"" WHERE ""EntityId"" = ANY (:ids) AND ""Type""=:type AND ""UserId""=:userId", new { ids, type = (int)type, userId });
        }

        public void Remove(List<long> ids, FavoriteTypes type)
        {
            if (!ids.FastAny())
                return;
            using var connection = GetConnection();
            // There is no user filter here: the entities leave every user's favourites of this
            // type.
            connection.Execute(@"DELETE FROM public.""UserFavorites"" WHERE ""EntityId"" = ANY (:ids) AND ""Type""=:type", new { ids = ids.ToArray(), type = (int)type });
        }

        public void RemoveAll(long userId)
        {
            using var connection = GetConnection();
            // This clears every favourite type for the user.
            connection.Execute(@"DELETE FROM public.""UserFavorites"" WHERE ""UserId""=:userId", new { userId });
        }

        public void RemoveAll(long userId, FavoriteTypes type)
        {
            using var connection = GetConnection();
            connection.Execute(@"DELETE FROM public.""UserFavorites"" WHERE ""UserId""=:userId AND ""Type""=:type", new { userId, type = (int)type });
        }

        public List<UserFavorite> Get(long userId, FavoriteTypes type)
        {
            using var connection = GetConnection();
            return connection.Query<UserFavorite>(Select + @" AND ""Type""=:type", new { userId, type = (int)type }).ToList();
        }

        public List<UserFavorite> Get(long userId)
        {
            using var connection = GetConnection();
            return connection.Query<UserFavorite>(Select, new { userId }).ToList();
        }
    }
}
