/*
 * Stores which users hold which access type on which entities, and reads it back by owner, user or
 * entity, passing entity kinds as integers. Save writes grants one by one as update-or-insert, so
 * a repeated grant never adds a second row. GetUserWhoHasAccessRights also follows role grants,
 * while the other readers and both deletes touch UserAccessRights alone. Every method opens its
 * own connection and materialises its results before that connection is disposed.
 */
using System.Collections.Generic;
using System.Linq;
using Dapper;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.Entities;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Auth
{
    /// <summary>
    /// PostgreSQL twin of the T-SQL UserAccessRightsRepository: rights of single users on
    /// entities (UserAccessRights).
    /// </summary>
    public sealed class UserAccessRightsRepository : RepositoryBase, IUserAccessRightsRepository
    {
        /// <summary>
        /// UserId is aliased to PrincipalId so Dapper fills the entity's PrincipalId property; the
        /// trailing space lets a WHERE clause follow.
        /// </summary>
        private const string Select = @"SELECT ""UserId"" AS ""PrincipalId"",""EntityId"",""EntityType"",""Type"",""Timestamp"",""OwnerId"" FROM public.""UserAccessRights"" ";

        public UserAccessRightsRepository(IConnectionProvider connectionProvider)
            : base(connectionProvider, ConstsRepositories.R7StorageServerConnection)
        {
        }

        /// <summary>
        /// Update-then-insert keyed on user, entity and entity type: an existing grant only changes
        /// its access type and keeps its OwnerId.
        /// </summary>
        public List<UserAccessRight> Save(List<UserAccessRight> items)
        {
            using var db = GetConnection();
            foreach (var item in items)
            {
                // Both statements go in one command. When the UPDATE finds the row, the INSERT's
                // NOT EXISTS then sees it and adds nothing; otherwise the INSERT creates the row
                // with the given owner. Each item is a separate round trip.
                db.Execute(@"UPDATE public.""UserAccessRights"" SET ""Type"" = :accessType WHERE ""UserId"" = :userId AND ""EntityId"" = :entityId AND ""EntityType"" = :entityType;
                    INSERT INTO public.""UserAccessRights"" (""UserId"", ""EntityId"", ""EntityType"", ""Type"", ""OwnerId"") SELECT :userId, :entityId, :entityType, :accessType, :ownerId
                    WHERE NOT EXISTS (SELECT 1 FROM public.""UserAccessRights"" WHERE ""UserId"" = :userId AND ""EntityId"" = :entityId AND ""EntityType"" = :entityType);",
                    new { userId = item.PrincipalId, entityId = item.EntityId, entityType = item.EntityType, accessType = (int)item.Type, ownerId = item.OwnerId });
            }
            // The input list is returned unchanged; Timestamp is not read back.
            return items;
        }

        public List<UserAccessRight> GetByOwner(long ownerId, EntityTypes entityType)
        {
            using var db = GetConnection();
            return db.Query<UserAccessRight>(Select + @"WHERE ""OwnerId"" = :ownerId AND ""EntityType"" = :entityType", new { ownerId, entityType = (int)entityType }).ToList();
        }

        public List<UserAccessRight> GetByUser(List<long> userIds, EntityTypes entityType)
        {
            using var db = GetConnection();
            // An empty id list becomes an empty array and matches nothing.
            return db.Query<UserAccessRight>(Select + @"WHERE ""UserId"" = ANY (:userIds) AND ""EntityType"" = :entityType", new { userIds = userIds.ToArray(), entityType = (int)entityType }).ToList();
        }

        public IEnumerable<UserAccessRight> Get(long userId, EntityTypes entityType, IEnumerable<long> entityIds)
        {
            using var db = GetConnection();
            // ToList reads every row before the using block disposes the connection, so the
            // IEnumerable result never depends on it.
            return db.Query<UserAccessRight>(Select + @"WHERE ""UserId"" = :userId AND ""EntityType"" = :entityType AND ""EntityId"" = ANY (:entityIds)", new { userId, entityType = (int)entityType, entityIds = entityIds.ToArray() }).ToList();
        }

        public IEnumerable<UserAccessRight> Get(EntityTypes entityType, long entityId)
        {
            // This wraps the single id in a list so both overloads share one query.
            return Get(entityType, new List<long> { entityId });
        }

        public IEnumerable<UserAccessRight> Get(EntityTypes entityType, List<long> entityIds)
        {
            using var db = GetConnection();
            return db.Query<UserAccessRight>(Select + @"WHERE ""EntityType"" = :entityType AND ""EntityId"" = ANY (:entityIds)", new { entityType = (int)entityType, entityIds = entityIds.ToArray() }).ToList();
        }

        /// <summary>
        /// Users with a right on one of the entities, directly or through a role; each user once.
        /// </summary>
        public List<long> GetUserWhoHasAccessRights(EntityTypes type, IEnumerable<long> entityIds)
        {
            using var db = GetConnection();
            // Role grants reach users through RoleUserRelations. UNION, rather than UNION ALL,
            // collapses a user found both ways or through several of the entities.
            return db.Query<long>(@"SELECT ru.""UserId"" FROM public.""RoleAccessRights"" ra JOIN public.""RoleUserRelations"" ru ON ru.""RoleId"" = ra.""RoleId"" WHERE ra.""EntityType"" = :Type AND ra.""EntityId"" = ANY (:ids)
                UNION SELECT ua.""UserId"" FROM public.""UserAccessRights"" ua WHERE ua.""EntityType"" = :Type AND ua.""EntityId"" = ANY (:ids)", new { Type = (int)type, ids = entityIds.ToArray() }).ToList();
        }

        public List<long> UsersByEntity(EntityTypes entityType, long id)
        {
            using var db = GetConnection();
            return db.Query<long>(@"SELECT ""UserId"" FROM public.""UserAccessRights"" WHERE ""EntityId"" = :id AND ""EntityType"" = :type", new { id, type = (int)entityType }).ToList();
        }

        /// <summary>
        /// True when at least one row was removed.
        /// </summary>
        public bool Delete(EntityTypes entityType, IEnumerable<long> entityIds)
        {
            using var db = GetConnection();
            // Execute returns the affected row count; zero, for example with an empty id list,
            // yields false.
            return db.Execute(@"DELETE FROM public.""UserAccessRights"" WHERE ""EntityType"" = :entityType AND ""EntityId"" = ANY (:entityIds)", new { entityType = (int)entityType, entityIds = entityIds.ToArray() }) > 0;
        }

        public bool Delete(EntityTypes entityType, long entityId, IEnumerable<long> userIds)
        {
            using var db = GetConnection();
            // Only the listed users lose their grant on this one entity.
            return db.Execute(@"DELETE FROM public.""UserAccessRights"" WHERE ""UserId"" = ANY (:userIds) AND ""EntityId"" = :entityId AND ""EntityType"" = :entityType", new { entityType = (int)entityType, entityId, userIds = userIds.ToArray() }) > 0;
        }
    }
}
