/*
 * Reads and writes rows of the UserAccessRights table, each linking a user to an entity of a given
 * type with an access type and an owner, using Dapper over connections from the base repository.
 * Every method opens its own connection, runs one query per call or per item, and disposes the
 * connection before returning. Reads map the UserId column onto PrincipalId so rows fill
 * UserAccessRight objects. One lookup also combines role-based rights with direct user rights to
 * list every user who can reach a set of entities.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.Entities;

namespace TORTELIO.Storage.Server.Dal.Impl.Auth
{
	public sealed class UserAccessRightsRepository : RepositoryBase, IUserAccessRightsRepository
    {
        public UserAccessRightsRepository() : base(ConstsRepositories.R7StorageServerConnection)
        {
        }

        public List<UserAccessRight> Save(List<UserAccessRight> items)
        {
            using (var db = GetConnection())
            {
                foreach (var item in items)
                {
                    db.Query($@"
				UPDATE [dbo].[UserAccessRights]
			  		SET [UserId] = @userId, [EntityId] = @entityId, [EntityType] = @entityType, [Type] = @accessType
					WHERE [UserId] = @userId AND [EntityId] = @entityId AND [EntityType] = @entityType;
				IF @@ROWCOUNT = 0 BEGIN 
			  		INSERT INTO [dbo].[UserAccessRights] ([UserId], [EntityId], [EntityType], [Type],[OwnerId])
			  			VALUES (@userId, @entityId, @entityType, @accessType,@ownerId);
			  	END;
			", new { userId = item.PrincipalId, entityId = item.EntityId, entityType = item.EntityType, accessType = (int)item.Type,ownerId = item.OwnerId});
                }
            }

            return items;
        }

        /// <summary>
        /// Lists rights of one entity type whose OwnerId matches, read WITH(NOLOCK), so uncommitted
        /// rows may appear.
        /// </summary>
        public List<UserAccessRight> GetByOwner(long ownerId,EntityTypes entityType)
        {
            var sql = @"SELECT
					   [UserId] as PrincipalId
					  ,[EntityId]
					  ,[EntityType]
					  ,[Type]
					  ,[Timestamp],[OwnerId]
				  FROM [dbo].[UserAccessRights] with(nolock) where [OwnerId] =@ownerId AND [EntityType] = @entityType";

            using (var db = GetConnection())
            {
                return db.Query<UserAccessRight>(sql, new { ownerId = ownerId, entityType = (int)entityType }).ToList();
            }
        }
        public List<UserAccessRight> GetByUser(List<long> userIds,EntityTypes entityType)
        {
            var sql = @"SELECT
					   [UserId] as PrincipalId
					  ,[EntityId]
					  ,[EntityType]
					  ,[Type]
					  ,[Timestamp],[OwnerId]
				  FROM [dbo].[UserAccessRights] with(nolock) where [UserId]  IN @userIds AND [EntityType] = @entityType";

            using (var db = GetConnection())
            {
                return db.Query<UserAccessRight>(sql, new { userIds = userIds,entityType = (int)entityType }).ToList();
            }
        }

        /// <summary>
        /// Narrows to one user and a set of entity ids of one type. Dapper expands the entityIds
        /// sequence for the IN clause.
        /// </summary>
        public IEnumerable<UserAccessRight> Get(long userId, EntityTypes entityType, IEnumerable<long> entityIds)
        {
            using (var db = GetConnection())
            {
                return db.Query<UserAccessRight>(@"
				SELECT 
       			   [UserId] AS PrincipalId
				  ,[EntityId]
				  ,[EntityType]
				  ,[Type]
				  ,[Timestamp],[OwnerId]
				FROM [dbo].[UserAccessRights] WITH(nolock) 
				WHERE [UserId] = @userId AND [EntityType] = @entityType AND EntityId IN @entityIds
			", new { userId, entityType = (int)entityType, entityIds });
			}
        }

        /// <summary>
        /// Wraps the single id in a one-element list so the list overload builds the query.
        /// </summary>
        public IEnumerable<UserAccessRight> Get(EntityTypes entityType, long entityId)
        {
            return Get(entityType, new List<long> { entityId });
        }

        public IEnumerable<UserAccessRight> Get(EntityTypes entityType, List<long> entityIds)
        {
            // An empty list would yield "IN ()", which is invalid SQL, so it returns an empty
            // result without querying.
            if (!entityIds.Any())
            {
                return ArraySegment<UserAccessRight>.Empty;
            }

            // The ids are longs joined as digits, so for [5, 9] the clause reads "IN (5,9)". Only
            // entityType is passed as a parameter.
            var sql = @"
				SELECT 
       			   [UserId] AS PrincipalId
				  ,[EntityId]
				  ,[EntityType]
				  ,[Type]
				  ,[Timestamp],[OwnerId]
				FROM [dbo].[UserAccessRights] WITH(nolock) 
                WHERE [EntityType] = @entityType AND EntityId IN (" + string.Join(",", entityIds) + ")";

            using (var db = GetConnection())
            {
                return db.Query<UserAccessRight>(sql, new { entityType = (int)entityType });
            }
        }

        public List<long> GetUserWhoHasAccessRights(EntityTypes type, IEnumerable<long> entityIds)
        {
            // Users reached through role membership with rights on the entities, combined with
            // users holding direct rights. UNION drops duplicates, so a user found both ways
            // appears once.
            var getUsersQuery = @"SELECT DISTINCT ru.UserId
					  FROM [dbo].[RoleAccessRights] ra with(nolock)
					  JOIN [dbo].[RoleUserRelations] ru with(nolock) on ru.RoleId=ra.RoleId
					   where  ra.[EntityType]=@Type and ra.EntityId IN(SELECT ID FROM @ids)
					   UNION (SELECT UserId FROM [dbo].[UserAccessRights] ua with(nolock) where  ua.[EntityType]=@Type and ua.EntityId IN(SELECT ID FROM @ids))";
            // The ids are sent as one table-valued parameter of type [dbo].[BigintIdsTable] and
            // read twice in the query as @ids.
            var idsParam = entityIds.Select(x => new { Id = x }).ToDataTable().AsTableValuedParameter("[dbo].[BigintIdsTable]");
            using (var db = GetConnection())
            {
                return db.Query<long>(getUsersQuery, new { Type = (int)type, ids = idsParam }).ToList();
            }
        }
        /// <summary>
        /// Returns user ids with direct rights on a single entity. Role-based rights are not
        /// included.
        /// </summary>
        public List<long> UsersByEntity(EntityTypes entityType, long id)
        {
            using (var db = GetConnection())
                return db.Query<long>(@"SELECT [UserId] FROM [dbo].[UserAccessRights] WHERE [EntityId] = @id AND [EntityType] = @type"
                    , new { id, type = entityType }).ToList();
        }
        /// <summary>
        /// Removes every user's rights on the given entities. Returns true only if at least one row
        /// was deleted.
        /// </summary>
        public bool Delete(EntityTypes entityType, IEnumerable<long> entityIds)
        {
            using (var db = GetConnection())
                return db.Execute(
                    "DELETE FROM [dbo].[UserAccessRights] WHERE [EntityType] = @entityType AND [EntityId] IN @entityIds",
                    new { entityType, entityIds }) > 0;
        }

        /// <summary>
        /// Removes the rights of the listed users on one entity. Returns false when no row matched.
        /// </summary>
        public bool Delete(EntityTypes entityType, long entityId, IEnumerable<long> userIds)
        {
            using (var db = GetConnection())
                return db.Execute(
                    "DELETE FROM [dbo].[UserAccessRights] WHERE [UserId] IN @userIds AND [EntityId] = @entityId AND [EntityType] = @entityType",
                    new { entityType, entityId, userIds }) > 0;
        }
    }
}
