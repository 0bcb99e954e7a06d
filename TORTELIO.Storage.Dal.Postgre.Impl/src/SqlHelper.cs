using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using TORTELIO.Storage.Server.Common.Extensions;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Chat.V2;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Files.Entities;

namespace TORTELIO.Storage.Dal.Postgre.Impl
{
    /// <summary>
    /// SQL fragments shared by the PostgreSQL repositories: WHERE clauses, paging and the
    /// access-rights conditions over UserAccessRights, RoleAccessRights and RoleUserRelations.
    /// </summary>
    public static class SqlHelper
    {
        /// <summary>
        /// "WHERE a AND b" for the given conditions, or an empty string for none.
        /// </summary>
        public static string GetWhere(List<string> conditions, string separator = " AND ")
        {
            return conditions == null || conditions.Count == 0 ? string.Empty : " WHERE " + string.Join(separator, conditions);
        }

        public static string JoinWhere(List<string> conditions, string separator)
        {
            return string.Join(separator, conditions);
        }

        /// <summary>
        /// Runs the template ({0} = column list) for one page and counts all its rows; without
        /// paging every row is returned.
        /// </summary>
        public static EnumerablePaging<T> ExecPaging<T>(QueryPaging paging, string columns, string sqlTemplate, IDbConnection connection, object parameters)
        {
            var sql = string.Format(sqlTemplate, columns);
            var total = connection.ExecuteScalar<int>($"SELECT COUNT(*) FROM ({sql}) AS paged", parameters);
            if (paging != null)
                sql += $" LIMIT {paging.PageSize} OFFSET {paging.Offset}";
            return new EnumerablePaging<T> { Data = connection.Query<T>(sql, parameters).ToList(), TotalCount = total };
        }

        public static string GetConditionAccessRights(GetDocumentDirectory request, EntityTypes entityType, string idColumn)
        {
            return GetConditionAccessRightsExists(request.User, entityType, idColumn);
        }

        public static string GetConditionAccessRightsExists(GetDocument request, EntityTypes entityType, string idColumn = "entity.\"Id\"")
        {
            return GetConditionAccessRightsExists(request.User, entityType, idColumn);
        }

        public static string GetConditionAccessRightsExists(GetDocumentDirectory request, EntityTypes entityType, string idColumn)
        {
            return GetConditionAccessRightsExists(request.User, entityType, idColumn);
        }

        public static string GetConditionAccessRightsExists(User user, EntityTypes entityType)
        {
            return GetConditionAccessRightsExists(user, entityType, "entity.\"Id\"");
        }

        /// <summary>
        /// Rows of the entity that the user, or a role the user holds, has a right on; empty (no
        /// condition) without a user.
        /// </summary>
        private static string GetConditionAccessRightsExists(User user, EntityTypes entityType, string idColumn)
        {
            if (user == null)
                return string.Empty;
            var type = (int)entityType;
            return $"(EXISTS (SELECT 1 FROM public.\"UserAccessRights\" AS uar WHERE uar.\"EntityId\"={idColumn} AND uar.\"EntityType\"={type} AND uar.\"UserId\"={user.Id})" +
                   $" OR EXISTS (SELECT 1 FROM public.\"RoleAccessRights\" AS rar INNER JOIN public.\"RoleUserRelations\" AS rur ON rur.\"RoleId\"=rar.\"RoleId\"" +
                   $" WHERE rar.\"EntityId\"={idColumn} AND rar.\"EntityType\"={type} AND rur.\"UserId\"={user.Id}))";
        }

        /// <summary>
        /// Sub-select of the ids of entities of type :type that others shared with :userId (the
        /// caller adds both parameters).
        /// </summary>
        public static string GetSharedEntityIds(User user, DynamicParameters parameters)
        {
            return "SELECT uar.\"EntityId\" FROM public.\"UserAccessRights\" AS uar WHERE uar.\"UserId\"=:userId AND uar.\"EntityType\"=:type" +
                   " UNION SELECT rar.\"EntityId\" FROM public.\"RoleAccessRights\" AS rar INNER JOIN public.\"RoleUserRelations\" AS rur ON rur.\"RoleId\"=rar.\"RoleId\"" +
                   " WHERE rur.\"UserId\"=:userId AND rar.\"EntityType\"=:type";
        }
    }
}
