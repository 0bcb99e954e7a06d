/*
 * Logs user actions on the user-actions connection and queries them with filters. Save inserts the
 * items one by one over one connection and stores an MD5 of each item's Json. List and Count build
 * the same WHERE conditions from a UserActionRequest: a substring on Description, id lists written
 * into IN clauses, a half-open date range, and a customer filter through the joined Users table.
 * List adds optional ordering and paging, and Count returns the matching total.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using TORTELIO.Storage.Server.Common.Extensions;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Dal.UserActions;
using TORTELIO.Storage.Server.Dal.UserActions.Entities;

namespace TORTELIO.Storage.Dal.Postgre.Impl.UserActions
{
    public sealed class UserActionRepository : RepositoryBase, IUserActionRepository
    {
        public UserActionRepository (IConnectionProvider connectionProvider) : base (connectionProvider,
            ConstsRepositories.R7StorageServerUserActions)
        {
        }

        public List<UserActionData> Save (List<UserActionData> items)
        {
            using var connection = GetConnection ();
            // Each item is a separate INSERT, and no transaction is opened here; if one fails, the
            // items before it are already stored and already have their Id. A null Json gives a
            // null Hash.
            foreach (var item in items) {
                item.Id = connection.ExecuteScalar<long> (
                    "INSERT INTO public.\"UserActions\" (\"UserId\" ,\"Type\" ,\"EntityType\" ,\"Description\" ,\"Date\" ,\"Json\"  ,\"Hash\")  VALUES (:UserId  ,:Type ,:EntityType ,:Description ,:Date  ,:Json ,:Hash) RETURNING \"Id\";",
                    new {
                        item.UserId,
                        item.Type,
                        item.EntityType,
                        item.Description,
                        item.Date,
                        item.Json,
                        Hash = item.Json?.ComputeMd5String ()
                    });
            }

            return items;
        }

        public List<UserActionData> List (UserActionRequest actionRequest)
        {
            using var connection = GetConnection ();

            var parameters = new DynamicParameters ();
            var where = new List<string> ();
            // The Like text is wrapped in % and passed as a parameter, so "del" matches "Model
            // deleted".
            if (!string.IsNullOrEmpty (actionRequest.Like)) {
                where.Add ("ua.\"Description\" LIKE (:query)");
                parameters.Add (":query", "%" + actionRequest.Like + "%");
            }

            // Values are joined straight into the SQL text; for example, Types [1, 4] gives IN (1,
            // 4). The condition is skipped when the list has no items.
            if (actionRequest.Types.FastAny ()) {
                where.Add ($"ua.\"Type\" IN ({string.Join (", ", actionRequest.Types)})");
            }

            if (actionRequest.EntityTypes.FastAny ()) {
                where.Add ($"ua.\"EntityType\" IN ({string.Join (", ", actionRequest.EntityTypes)})");
            }

            if (actionRequest.UserIds.FastAny ()) {
                where.Add ($"ua.\"UserId\" IN ({string.Join (", ", actionRequest.UserIds)})");
            }

            // StartDate is inclusive and EndDate exclusive, so 1 Jan to 2 Jan covers exactly one
            // day.
            if (actionRequest.StartDate != null) {
                where.Add ("ua.\"Date\" >= :StartDate");
                parameters.Add (":StartDate", actionRequest.StartDate);
            }

            if (actionRequest.EndDate != null) {
                where.Add ("ua.\"Date\" < :EndDate");
                parameters.Add (":EndDate", actionRequest.EndDate);
            }

            // This filters on the acting user's CustomerId from the joined Users row, not on any
            // column of UserActions.
            if (actionRequest.CustomerIds.FastAny ()) {
                where.Add ($"u.\"CustomerId\" IN ({actionRequest.CustomerIds.ToInJoin(x=>x.ToString())})");
            }

            // The collected conditions are combined with AND.
            var whereText = SqlHelper.GetWhere (where, " AND ");
            var quantityText = string.Empty;

            // Paging applies only when Offset or Size is set, with Size defaulting to 20 and
            // Offset to 0. Offset 40 alone gives LIMIT 20 OFFSET 40, newest Id first. With neither
            // set, there is no ORDER BY and all matching rows return.
            if (actionRequest.Offset != null || actionRequest.Size != null) {
                var quantity = $" ORDER BY ua.\"Id\" desc LIMIT({actionRequest.Size ?? 20}) OFFSET {actionRequest.Offset ?? 0} ";
                quantityText = quantity;
            }

            var sql =
                $@"SELECT ua.""Id""  ,ua.""UserId"" ,ua.""Type"" ,ua.""EntityType""  ,ua.""Description"" ,ua.""Date"" ,ua.""Json"" ,ua.""Hash"" ,u.""Name""  FROM public.""UserActions"" ua   JOIN public.""Users"" u ON u.""Id"" = ua.""UserId"" {whereText} {quantityText}";
            // The query also returns the user's Name, taken from the joined Users row.
            return connection.Query<UserActionData> (sql, parameters).ToList ();
        }

        /// <summary>
        /// Builds the same filters as List, so its total matches List's result before paging; a
        /// filter changed in one method must be changed in the other.
        /// </summary>
        public int Count (UserActionRequest actionRequest)
        {
            using var connection = GetConnection ();

            var parameters = new DynamicParameters ();
            var where = new List<string> ();
            if (!string.IsNullOrEmpty (actionRequest.Like)) {
                where.Add ("ua.\"Description\" LIKE (:query)");
                parameters.Add (":query", "%" + actionRequest.Like + "%");
            }

            if (actionRequest.Types.FastAny ()) {
                where.Add ($"ua.\"Type\" IN ({string.Join (", ", actionRequest.Types)})");
            }

            if (actionRequest.EntityTypes.FastAny ()) {
                where.Add ($"ua.\"EntityType\" IN ({string.Join (", ", actionRequest.EntityTypes)})");
            }

            if (actionRequest.UserIds.FastAny ()) {
                where.Add ($"ua.\"UserId\" IN ({string.Join (", ", actionRequest.UserIds)})");
            }

            if (actionRequest.StartDate != null) {
                where.Add ("ua.\"Date\" >= :StartDate");
                parameters.Add (":StartDate", actionRequest.StartDate);
            }

            if (actionRequest.EndDate != null) {
                where.Add ("ua.\"Date\" < :EndDate");
                parameters.Add (":EndDate", actionRequest.EndDate);
            }

            if (actionRequest.CustomerIds.FastAny ()) {
                where.Add ($"u.\"CustomerId\" IN ({actionRequest.CustomerIds.ToInJoin(x=>x.ToString())})");
            }

            // The inner join drops actions whose UserId has no Users row, just as List does, and
            // no paging is applied.
            var sql =
                $"SELECT COUNT(*) FROM public.\"UserActions\" ua JOIN public.\"Users\" u ON u.\"Id\" = ua.\"UserId\" {SqlHelper.GetWhere (where, " AND ")}";
            return connection.ExecuteScalar<int> (sql, parameters);
        }
    }
}
