/*
 * Stores and queries access rights linking a role to an entity of a given type in
 * dbo.RoleAccessRights, using Dapper with a new connection per call. Save upserts rows keyed by
 * role, entity and entity type. The readers filter by owner, role, entity or a combination, and
 * alias RoleId as PrincipalId so Dapper fills the model's PrincipalId. The deletes remove rows by
 * entity, optionally narrowed to given roles.
 */
namespace TORTELIO.Storage.Server.Dal.Impl.Auth
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Data;

    using Dapper;
    using TORTELIO.Storage.Server.Dal.Auth;
    using TORTELIO.Storage.Server.Dal.Entities;
    using TORTELIO.Storage.Server.Contracts;
    using TORTELIO.Storage.Server.Common.Exceptions;

    public sealed class RoleAccessRightsRepository : RepositoryBase, IRoleAccessRightsRepository
    {
        public RoleAccessRightsRepository() : base(ConstsRepositories.R7StorageServerConnection) { }

        /// <summary>
        /// Every item is checked for OwnerId before any is written, so a missing owner aborts with
        /// BadRequest and nothing is saved; nothing is wrapped in a
        /// transaction.
        /// </summary>
        public List<RoleAccessRight> Save(List<RoleAccessRight> items)
        {
            if (items.Any(m => !m.OwnerId.HasValue))
            {
                throw new ApiException(Common.Consts.ApiStatusCode.BadRequest, "Owner id can not be null");
            }
            using (IDbConnection conn = GetConnection())
            {
                foreach (RoleAccessRight model in items)
                {
                    // Updates Type on the row for this role, entity and entity type, and inserts
                    // only when @@ROWCOUNT shows nothing matched. OwnerId is written only on
                    // insert, so an existing row keeps its first owner; PrincipalId supplies
                    // RoleId.
                    conn.Query(@"
				UPDATE [dbo].[RoleAccessRights]
			  		SET [RoleId] = @roleId, [EntityId] = @entityId, [EntityType] = @entityType, [Type] = @accessType
					WHERE [RoleId] = @roleId AND [EntityId] = @entityId AND [EntityType] = @entityType;
				IF @@ROWCOUNT = 0 BEGIN 
			  		INSERT INTO [dbo].[RoleAccessRights] ([RoleId], [EntityId], [EntityType], [Type],[OwnerId])
			  			VALUES (@roleId, @entityId, @entityType, @accessType,@OwnerId);
			  	END;
			", new { roleId = model.PrincipalId, entityId = model.EntityId, entityType = model.EntityType, accessType = (int)model.Type, OwnerId = model.OwnerId });
                }
            }

            // Returns the same list it received; no database values such as Timestamp are read
            // back.
            return items;
        }

        /// <summary>
        /// Selects by the OwnerId recorded at insert time, not by role.
        /// </summary>
        public List<RoleAccessRight> GetByOwner(long ownerId, EntityTypes type)
        {
            var selectQuery = @"SELECT
					   [RoleId] as PrincipalId
					  ,[EntityId]
					  ,[EntityType]
					  ,[Type]
					  ,[Timestamp],[OwnerId]
				  FROM [dbo].[RoleAccessRights] with(nolock) where [OwnerId] = @ownerId and [EntityType]=@Type";
            using (var con = GetConnection())
                return con.Query<RoleAccessRight>(selectQuery, new { ownerId, Type = type }, commandType: CommandType.Text).ToList();
        }

        /// <summary>
        /// Dapper expands roleIds into an IN list; an empty list matches no rows.
        /// </summary>
        public List<RoleAccessRight> GetByRole(List<long> roleIds, EntityTypes type)
        {
            var selectQuery = @"SELECT
					   [RoleId] as PrincipalId
					  ,[EntityId]
					  ,[EntityType]
					  ,[Type]
					  ,[Timestamp],[OwnerId]
				  FROM [dbo].[RoleAccessRights] with(nolock) where [RoleId] IN @roleIds and [EntityType]=@Type";

            using (var con = GetConnection())
                return con.Query<RoleAccessRight>(selectQuery, new { roleIds, Type = type }, commandType: CommandType.Text).ToList();
        }

        /// <summary>
        /// Dapper's Query buffers results by default, so the sequence is already filled before the
        /// connection is disposed.
        /// </summary>
        public IEnumerable<RoleAccessRight> Get(EntityTypes entityType, List<long> entityIds)
        {
            string sql = @"
				SELECT 
					 [RoleId] as PrincipalId
					,[EntityId]
					,[EntityType]
					,[Type]
					,[Timestamp],[OwnerId]
				FROM [dbo].[RoleAccessRights] WITH(nolock) 
				WHERE [EntityType] = @entityType AND EntityId  IN @entityIds";

            using (var con = GetConnection())
                return con.Query<RoleAccessRight>(sql, new { entityType, entityIds }, commandType: CommandType.Text);
        }
        /// <summary>
        /// A row must match a listed role, the entity type and a listed entity all at once.
        /// </summary>
        public List<RoleAccessRight> Get(IEnumerable<long> roleIds, EntityTypes type, List<long> entityIds)
        {
            var sql = @"SELECT 
       					   [RoleId] as PrincipalId
						  ,[EntityId]
						  ,[EntityType]
						  ,[Type]
						  ,[Timestamp],[OwnerId]
				  FROM [dbo].[RoleAccessRights] with(nolock) where [RoleId] IN @roleIds and [EntityType]=@Type AND EntityId IN @entityIds";
            using (var con = GetConnection())
                return con.Query<RoleAccessRight>(sql, new { roleIds, type, entityIds }, commandType: CommandType.Text).ToList();
        }
        public IEnumerable<RoleAccessRight> Get(EntityTypes entityType, long entityId)
        {
            string sql = $@"
				SELECT 
					 [RoleId] as PrincipalId
					,[EntityId]
					,[EntityType]
					,[Type]
					,[Timestamp],[OwnerId]
				FROM [dbo].[RoleAccessRights] WITH(nolock) 
				WHERE [EntityType] = @entityType AND EntityId = @entityId
			";

            using (var con = GetConnection())
                return con.Query<RoleAccessRight>(sql, new { entityType, entityId }, commandType: CommandType.Text);
        }

        /// <summary>
        /// Returns the ids of roles holding any right on the entity; unlike the other readers, it
        /// has no nolock hint.
        /// </summary>
        public List<long> RolesByEntity(long id, EntityTypes entityType)
        {
            using (IDbConnection conn = GetConnection())
                return conn.Query<long>("SELECT [RoleId] FROM [dbo].[RoleAccessRights] WHERE [EntityId] = @id AND [EntityType] = @type",
                    new { id, type = entityType }).ToList();
        }

        /// <summary>
        /// Removes every role's rights on the listed entities; true means at least one row was
        /// deleted.
        /// </summary>
        public bool Delete(EntityTypes entityType, IEnumerable<long> entityIds)
        {
            using (IDbConnection conn = GetConnection())
                return conn.Execute("DELETE FROM [dbo].[RoleAccessRights] WHERE [EntityType] = @entityType AND [EntityId] IN @entityIds",
                    new
                    {
                        entityType,
                        entityIds,
                    }) > 0;
        }

        /// <summary>
        /// Removes only the listed roles' rights on one entity; other roles' rows on it stay.
        /// </summary>
        public bool Delete(EntityTypes entityType, long entityId, IEnumerable<long> roleIds)
        {
            using (IDbConnection conn = GetConnection())
                return conn.Execute(@"DELETE FROM [dbo].[RoleAccessRights] WHERE [RoleId] IN @roleIds " +
                    " AND [EntityId] = @entityId AND [EntityType] = @entityType",
                    new
                    {
                        entityType,
                        entityId,
                        roleIds,
                    }) > 0;
        }
    }
}
