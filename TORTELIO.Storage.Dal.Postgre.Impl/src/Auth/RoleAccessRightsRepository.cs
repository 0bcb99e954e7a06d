/*
 * Stores and queries role access rights in the PostgreSQL table public."RoleAccessRights". Each
 * row links a role (RoleId, read back as PrincipalId) to an entity by EntityId and EntityType,
 * with an access Type and an OwnerId. Save upserts a batch in one round trip by composing per-item
 * statements with literal values inside an anonymous DO block, while SaveOld runs one
 * parameterised command per item. Reads filter by owner, role or entity, and deletes remove rows
 * by entity, optionally limited to given roles. Id lists are joined into IN clauses as text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.Entities;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Auth
{
    public sealed class RoleAccessRightsRepository : RepositoryBase, IRoleAccessRightsRepository
    {
        public RoleAccessRightsRepository(IConnectionProvider connectionProvider)
            : base(connectionProvider, ConstsRepositories.R7StorageServerConnection)
        {
        }

        /// <summary>
        /// Items are checked while the statements are built, so a null OwnerId throws ApiException
        /// with BadRequest before the database is touched, and nothing from the batch is written.
        /// The items come back as passed; no values are read from the database.
        /// </summary>
        public List<RoleAccessRight> Save(List<RoleAccessRight> items)
        {
            if (!items.FastAny()) return items;

            //Postgre
            var queries = new List<string>();
            foreach (var accessRight in items)
            {
                if (!accessRight.OwnerId.HasValue)
                {
                    throw new ApiException(ApiStatusCode.BadRequest, "Owner id can not be null");
                }

                var type = (int) accessRight.Type;
                // The INSERT runs only when no row has this RoleId, EntityId and EntityType; the
                // UPDATE then sets Type on the matching row. A new row gets all the given values,
                // while an existing one gets the new Type but keeps its OwnerId. For example, role
                // 2 on entity 9 is inserted once, and a second save only rewrites Type.
                var insertQuery = " INSERT INTO public.\"RoleAccessRights\" (\"RoleId\", \"EntityId\", \"EntityType\", \"Type\",\"OwnerId\") " +
                                  $" SELECT {accessRight.PrincipalId}, {accessRight.EntityId},{accessRight.EntityType}, {type},{accessRight.OwnerId}" +
                                  $" WHERE NOT EXISTS(SELECT \"RoleId\" FROM public.\"RoleAccessRights\" as ua WHERE ua.\"RoleId\" = {accessRight.PrincipalId} AND ua.\"EntityId\" =  {accessRight.EntityId} AND ua.\"EntityType\" = {accessRight.EntityType});";
                var setQuery = " UPDATE public.\"RoleAccessRights\" " +
                               $"SET \"RoleId\" = {accessRight.PrincipalId}, \"EntityId\" ={accessRight.EntityId}, \"EntityType\" = {accessRight.EntityType}, \"Type\" = {type}" +
                               $" WHERE \"RoleId\" = {accessRight.PrincipalId} AND \"EntityId\" =  {accessRight.EntityId} AND \"EntityType\" = {accessRight.EntityType};";
                var query = insertQuery + setQuery;
                queries.Add(query);
            }

            if (queries.FastAny())
            {
                using var cnn = GetConnection();
                // DO runs the joined statements as one anonymous PL/pgSQL block in a single
                // command, so an error in any item's statement fails the whole block.
                var sql = "DO $$ BEGIN " + string.Join(Environment.NewLine, queries) + " END $$;";
                cnn.Execute(sql, commandType: CommandType.Text);
            }

            return items;
        }


        /// <summary>
        /// For each item, the UPDATE runs before the guarded INSERT in one command, reusing one
        /// connection. Existing rows get the new Type, and missing rows are created with OwnerId. A
        /// failure stops the loop after the earlier items were already written.
        /// </summary>
        public List<RoleAccessRight> SaveOld(List<RoleAccessRight> items)
        {
            using var cnn = GetConnection();
            foreach (var i in items)
            {
                cnn.Query("UPDATE public.\"RoleAccessRights\" SET \"RoleId\" =:roleId, \"EntityId\" = :entityId, \"EntityType\" = :entityType, \"Type\" = :accessType " +
                          " WHERE \"RoleId\" = :roleId AND \"EntityId\" = :entityId AND \"EntityType\" = :entityType; " +
                          " INSERT INTO public.\"RoleAccessRights\" (\"RoleId\", \"EntityId\", \"EntityType\", \"Type\",\"OwnerId\") " +
                          " SELECT :roleId, :entityId, :entityType, :accessType,:OwnerId" +
                          " WHERE NOT EXISTS (SELECT ra.\"RoleId\" FROM public.\"RoleAccessRights\" as ra WHERE ra.\"RoleId\" = :roleId AND ra.\"EntityId\" = :entityId AND ra.\"EntityType\" = :entityType);",
                    new
                    {
                        entityId = i.EntityId, 
                        entityType = i.EntityType, 
                        roleId = i.PrincipalId, 
                        OwnerId = i.OwnerId, 
                        accessType = (int) i.Type
                    }, commandType: CommandType.Text);
            }

            return items;
        }

        public List<RoleAccessRight> GetByOwner(long ownerId, EntityTypes type)
        {
            using var cnn = GetConnection();
            // RoleId is aliased to PrincipalId so that Dapper fills that property; the rows
            // returned are those owned by ownerId for one entity type.
            return cnn.Query<RoleAccessRight>(
                "SELECT \"RoleId\" as PrincipalId,\"EntityId\",\"EntityType\",\"Type\",\"Timestamp\",\"OwnerId\" " +
                " FROM public.\"RoleAccessRights\" " +
                " where \"OwnerId\" = :ownerId and \"EntityType\"=:Type",
                new {ownerId, Type = type}, commandType: CommandType.Text).ToList();
        }

        /// <summary>
        /// An empty roleIds returns an empty list without a query; otherwise the ids go into the IN
        /// list as text, so [1,2] gives IN (1,2).
        /// </summary>
        public List<RoleAccessRight> GetByRole(List<long> roleIds, EntityTypes type)
        {
            if (!roleIds.FastAny())
                return new List<RoleAccessRight>(0);

            var ids = string.Join(",", roleIds);
            using var cnn = GetConnection();
            return cnn.Query<RoleAccessRight>(
                "SELECT \"RoleId\" as PrincipalId,\"EntityId\",\"EntityType\",\"Type\",\"Timestamp\",\"OwnerId\"" +
                " FROM public.\"RoleAccessRights\" " +
                " where \"RoleId\" IN (" + ids + ") and \"EntityType\"=:Type", new {roleIds, Type = type}, commandType: CommandType.Text).ToList();
        }

        /// <summary>
        /// Both lists must be non-empty, otherwise an empty list returns without a query; the
        /// result holds the rows that match any listed role and any listed entity of this type.
        /// </summary>
        public List<RoleAccessRight> Get(IEnumerable<long> roleIds, EntityTypes type, List<long> entityIds)
        {
            if (!entityIds.FastAny() || !roleIds.FastAny())
                return new List<RoleAccessRight>(0);

            var entityString = string.Join(",", entityIds);
            var roleString = string.Join(",", roleIds);
            using var cnn = GetConnection();
            return cnn.Query<RoleAccessRight>(
                "SELECT  \"RoleId\" as PrincipalId,\"EntityId\",\"EntityType\",\"Type\",\"Timestamp\",\"OwnerId\" " +
                " FROM public.\"RoleAccessRights\" " +
                " where \"RoleId\" IN (" + roleString + ") and \"EntityType\"=:Type AND \"EntityId\" IN (" + entityString +
                ")", new {Type = (int) type, entityIds}, commandType: CommandType.Text).ToList();
        }

        /// <summary>
        /// Dapper's default buffered Query reads all rows before the using disposes the connection,
        /// so the returned sequence is complete.
        /// </summary>
        public IEnumerable<RoleAccessRight> Get(EntityTypes entityType, List<long> entityIds)
        {
            if (!entityIds.Any())
                return Array.Empty<RoleAccessRight>();

            using var cnn = GetConnection();
            return cnn.Query<RoleAccessRight>(
                "SELECT \"RoleId\" as PrincipalId,\"EntityId\",\"EntityType\",\"Type\",\"Timestamp\",\"OwnerId\" " +
                " FROM public.\"RoleAccessRights\" " +
                " WHERE \"EntityType\" = :entityType AND \"EntityId\" IN (" + string.Join(",", entityIds) + ")",
                new {entityType = (int) entityType}, commandType: CommandType.Text);
        }

        /// <summary>
        /// Wraps the single id in a list for the overload above.
        /// </summary>
        public IEnumerable<RoleAccessRight> Get(EntityTypes entityType, long entityId)
        {
            return Get(entityType, new List<long> {entityId});
        }


        /// <summary>
        /// Lists the RoleId of every row for this entity id and type.
        /// </summary>
        public List<long> RolesByEntity(long id, EntityTypes entityType)
        {
            using var cnn = GetConnection();
            return cnn.Query<long>(
                "SELECT \"RoleId\" FROM public.\"RoleAccessRights\" WHERE \"EntityId\" = :id AND \"EntityType\" = :type",
                new {Id = id, Type = entityType}).ToList();
        }

        /// <summary>
        /// The argument is reused when it is already a long[], so the sequence is enumerated only
        /// once. An empty list returns false without a query; otherwise the result is true when at
        /// least one row was deleted.
        /// </summary>
        public bool Delete(EntityTypes entityType, IEnumerable<long> entityIds)
        {
            var idArray = entityIds as long[] ?? entityIds.ToArray();
            if (!idArray.FastAny())
            {
                return false;
            }

            var ids = string.Join(",", idArray);
            using var cnn = GetConnection();
            return cnn.Execute(
                "DELETE FROM public.\"RoleAccessRights\" WHERE \"EntityType\" = :entityType AND \"EntityId\" IN (" + ids +
                ")", new {entityType}, commandType: CommandType.Text) > 0;
        }

        /// <summary>
        /// Same pattern limited to one entity; for example, roles [4,5] remove only those roles'
        /// rights on this entity id of this type.
        /// </summary>
        public bool Delete(EntityTypes entityType, long entityId, IEnumerable<long> roleIds)
        {
            var roleIdArray = roleIds as long[] ?? roleIds.ToArray();
            if (!roleIdArray.FastAny())
            {
                return false;
            }

            var ids = string.Join(",", roleIdArray);
            using var cnn = GetConnection();
            return cnn.Execute(
                       "DELETE FROM public.\"RoleAccessRights\" " +
                       " WHERE \"RoleId\" IN (" + ids + ") " +
                       " AND \"EntityId\" = :entityId AND \"EntityType\" = :entityType",
                       new {entityType, entityId}, commandType: CommandType.Text) >
                   0;
        }
    }
}
