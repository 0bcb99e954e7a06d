/*
 * Writes and reads user action records in the UserActions table through Dapper, on the connection
 * named by ConstsRepositories.R7StorageServerUserActions. Save inserts each record in turn and
 * writes the new identity back onto the object passed in. List and Count build the same WHERE
 * clause from a UserActionRequest, so a caller can page with List and get the total with Count.
 * The two filter blocks must be changed together, or the total will not match the pages.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using TORTELIO.Storage.Server.Common.Extensions;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Dal.UserActions;
using TORTELIO.Storage.Server.Dal.UserActions.Entities;

namespace TORTELIO.Storage.Server.Dal.Impl.UserActions
{
    public sealed class UserActionRepository : RepositoryBase, IUserActionRepository
    {
        public UserActionRepository () : base (ConstsRepositories.R7StorageServerUserActions)
        {
        }

        public List<UserActionData> Save(List<UserActionData> items)
        {
            const string cmd = @"INSERT INTO [dbo].[UserActions]
							   ([UserId]
							   ,[Type]
							   ,[EntityType]
							   ,[Description]
							   ,[Date]
							   ,[Json]
							   ,[Hash])
						 VALUES
							   (@UserId
							   ,@Type
							   ,@EntityType
							   ,@Description
							   ,@Date
							   ,@Json
							   ,@Hash); select @@identity;";
            using (var connection = GetConnection())
                foreach (var item in items)
                    item.Id = connection.ExecuteScalar<long>(cmd,
                        new
                        {
                            item.UserId,
                            Type = item.Type,
                            EntityType = item.EntityType,
                            item.Description,
                            item.Date,
                            item.Json,
                            Hash = item.Json?.ComputeMd5String()
                        },
                        commandType: CommandType.Text);
            return items;
        }

        public List<UserActionData> List(UserActionRequest actionRequest)
        {
            // {0} takes the WHERE clause and {1} the ordering and paging suffix; both are filled
            // by string.Format below.
            const string cmd = @"SELECT [Id]
							  ,[UserId]
							  ,[Type]
							  ,[EntityType]
							  ,[Description]
							  ,[Date]
							  ,[Json]
							  ,[Hash]
						  FROM [dbo].[UserActions] with(nolock) {0} {1}";
            using (var connection = GetConnection())
            {
                var param = new DynamicParameters();
                var list = new List<string>();
                // Like is wrapped in % on both sides, so it matches anywhere in Description; for
                // example Like "doc" becomes the parameter "%doc%".
                if (!string.IsNullOrEmpty(actionRequest.Like))
                {
                    list.Add("[Description] LIKE (@query)");
                    param.Add("@query", "%" + actionRequest.Like + "%");
                }

                // The Type, EntityType and UserId lists are joined into the SQL text as literal
                // values, e.g. Types 1 and 3 give [Type] IN (1, 3); a list for which FastAny is
                // false adds no condition.
                if (actionRequest.Types.FastAny())
                    list.Add($"[Type] IN ({string.Join(", ", actionRequest.Types)})");
                if (actionRequest.EntityTypes.FastAny())
                    list.Add($"[EntityType] IN ({string.Join(", ", actionRequest.EntityTypes)})");
                if (actionRequest.UserIds.FastAny())
                    list.Add($"[UserId] IN ({string.Join(", ", actionRequest.UserIds)})");
                // The date range is half-open, with StartDate inclusive and EndDate exclusive, so
                // back-to-back ranges never both match a row on the boundary.
                if (actionRequest.StartDate != null)
                {
                    list.Add("[Date] >= @StartDate");
                    param.Add("@StartDate", actionRequest.StartDate);
                }

                if (actionRequest.EndDate != null)
                {
                    list.Add("[Date] < @EndDate");
                    param.Add("@EndDate", actionRequest.EndDate);
                }
                    
                // The collected conditions are joined with AND, so a row must satisfy every filter
                // that was set.
                var where = SqlHelper.GetWhere(list, " AND ");
                var offsetResult = string.Empty;
                // Paging is added only when Offset or Size is given, and a missing one defaults to
                // 0 or 20. For example, Offset 40 with no Size returns rows 41 to 60 by Id
                // descending. With neither set, all matching rows come back with no ORDER BY.
                if (actionRequest.Offset != null || actionRequest.Size != null)
                    offsetResult = $" ORDER BY Id desc OFFSET {actionRequest.Offset ?? 0} ROWS FETCH NEXT {actionRequest.Size ?? 20} ROWS ONLY";

                var prepareCmd = string.Format(cmd, where, offsetResult);
                return connection.Query<UserActionData>(prepareCmd, param, commandType: CommandType.Text).ToList();
            }
        }

        /// <summary>
        /// Counts rows under the same filters as List but ignores Offset and Size, so it returns
        /// the total across all pages.
        /// </summary>
        public int Count(UserActionRequest actionRequest)
        {
            const string cmd = @"SELECT COUNT(*) FROM [dbo].[UserActions] with(nolock) {0}";
            using (var connection = GetConnection())
            {
                var param = new DynamicParameters();
                var list = new List<string>();
                if (!string.IsNullOrEmpty(actionRequest.Like))
                {
                    list.Add("[Description] LIKE (@query)");
                    param.Add("@query", "%" + actionRequest.Like + "%");
                }

                if (actionRequest.Types.FastAny())
                    list.Add($"[Type] IN ({string.Join(", ", actionRequest.Types)})");
                if (actionRequest.EntityTypes.FastAny())
                    list.Add($"[EntityType] IN ({string.Join(", ", actionRequest.EntityTypes)})");
                if (actionRequest.UserIds.FastAny())
                    list.Add($"[UserId] IN ({string.Join(", ", actionRequest.UserIds)})");
                if (actionRequest.StartDate != null)
                {
                    list.Add("[Date] >= @StartDate");
                    param.Add("@StartDate", actionRequest.StartDate);
                }

                if (actionRequest.EndDate != null)
                {
                    list.Add("[Date] < @EndDate");
                    param.Add("@EndDate", actionRequest.EndDate);
                }

                var where = SqlHelper.GetWhere(list, " AND ");
                var prepareCmd = string.Format(cmd, where);
                return connection.ExecuteScalar<int>(prepareCmd, param, commandType: CommandType.Text);
            }
        }
    }
}
