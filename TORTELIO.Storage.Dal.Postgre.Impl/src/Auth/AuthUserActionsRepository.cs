/*
 * Stores authentication events in the AuthUserActions table and serves them back as a filtered,
 * sorted, paged list plus a matching total count. GetList and GetListCount both build their WHERE
 * clause from GetConditions and use the same inner joins to Users and Contacts. Because of that,
 * the count and the pages cover the same rows, and actions without a matching user and contact row
 * are left out of both. Dates and the search pattern are sent as named parameters. Id lists and
 * action types are written into the SQL as comma-separated values.
 */
using Dapper;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Dal.Auth;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Auth
{
    public class AuthUserActionsRepository : RepositoryBase, IAuthUserActionsRepository
    {
        public AuthUserActionsRepository(IConnectionProvider connectionProvider) : base(connectionProvider, ConstsRepositories.R7StorageServerConnection)
        {

        }

        /// <summary>
        /// Both enums are stored as integers. A missing DeviceType is stored as the integer of the
        /// enum's default value.
        /// </summary>
        public void Add(AuthUserAction action)
        {
            using (var connection = GetConnection())
            {
                connection.Execute(
                    @"INSERT INTO public.""AuthUserActions""" +
                    @"(""AuthActionType"",""UserId"",""Login"",""Os"",""Browser"",""DeviceType"",""Ip"",""Date"")" + 
					@" VALUES(:AuthActionType,:UserId,:Login,:Os,:Browser,:DeviceType,:Ip,:Date)", new
                    {
                        AuthActionType = (int)action.AuthActionType,
                        UserId = action.UserId,
                        Login = action.Login,
                        Os = action.Os,
                        Browser = action.Browser,
                        DeviceType = (int)action.DeviceType.GetValueOrDefault(),
                        Ip = action.Ip,
                        Date = action.Date, 
                    });
            }
        }

        public IEnumerable<AuthUserAction> GetList(AuthUserActionsConditions request)
        {
            // Maps the requested sort field to a SQL expression. Any value without a case here,
            // including unset ones, sorts by Date.
            string sortField;
			switch(request.SortField)
			{
				case AuthUserActionsSortField.ActionType:
					sortField = @"aa.""AuthActionType""";
					break;
				case AuthUserActionsSortField.Ip:
					sortField = @"aa.""Ip""";
					break;
				case AuthUserActionsSortField.Os:
					sortField = @"aa.""Os""";
					break;
				case AuthUserActionsSortField.Browser:
					sortField = @"aa.""Browser""";
					break;
				case AuthUserActionsSortField.Device:
					sortField = @"aa.""DeviceType""";
					break;
				case AuthUserActionsSortField.Name:
					// Sorting by name falls back to the login when the user has no Name.
					sortField = @"coalesce(u.""Name"",aa.""Login"")";
					break;
				default:
					sortField = @"aa.""Date""";
					break;
            }


            var conditions = GetConditions(request, out var like);

            // Placeholders: {0} is the condition clause, {1} the sort expression, {2} the
            // direction, {3} the page size and {4} the rows skipped. For example, Count 20 with
            // Offset 40 returns the third page of 20. Name is read from the contact's FullName,
            // while sorting by name uses Users.Name.
            const string sql =
                @"SELECT aa.""AuthActionType"",aa.""UserId"",aa.""Os"",aa.""Browser"",aa.""DeviceType"",aa.""Ip"",aa.""Date"", c.""FullName"" as Name " + 
                @"FROM public.""AuthUserActions"" aa " + 
                @"JOIN public.""Users"" u ON u.""Id"" = aa.""UserId"" " + 
				@"JOIN public.""Contacts"" c ON c.""Id"" = u.""ContactId"" " +
                @"{0} " +
                @"ORDER BY {1} {2} "+
                @"LIMIT {3} OFFSET {4}";
            // Any SortDirection other than Desc sorts ascending.
            string query = string.Format(sql,
                SqlHelper.GetWhere(conditions, " AND "),
                sortField, 
                request.SortDirection == SortMode.Desc ? "DESC" : "ASC", 
                request.Count, 
                request.Offset);

            using (var connection = GetConnection())
            {
                // The search text is wrapped for ILIKE, so "ann" becomes "%ann%". All three
                // parameters are sent even when the condition clause does not refer to them.
                return connection.Query<AuthUserAction>(query, new
                {
                    dateFrom = request.DateFrom,
                    dateTo = request.DateTo,
                    like = '%' + request.Query + '%'
                }, buffered: true);
            }
        }

        /// <summary>
        /// Uses the same joins and conditions as GetList but has no ORDER BY or LIMIT, so it counts
        /// matches across all pages.
        /// </summary>
        public int GetListCount(AuthUserActionsConditions request)
        {
            string like;
            var conditions = GetConditions(request, out like);
            const string sql = @"SELECT Count(*)" + 
						  @"	FROM public.""AuthUserActions"" aa" +
						  @"  JOIN public.""Users"" u ON u.""Id"" = aa.""UserId""" +
						  @"  JOIN public.""Contacts"" c ON c.""Id"" = u.""ContactId"" " +
						  @"{0}";
            string query = string.Format(sql, SqlHelper.GetWhere(conditions, " AND "));
            using (var connection = GetConnection())
            {
				return connection.QuerySingle<int>(query, new
                {
                    dateFrom = request.DateFrom,
                    dateTo = request.DateTo,
					like = '%' + request.Query + '%'
                });
            }
        }

        /// <summary>
        /// Each filter is added only when the request sets it, and the caller joins the conditions
        /// with AND.
        /// </summary>
        private List<string> GetConditions(AuthUserActionsConditions request, out string like)
        {
            like = string.Empty;
            var conditions = new List<string>();
            if (!string.IsNullOrEmpty(request.Query))
            {
				// The same pattern is matched case-insensitively against the user's name, the
				// contact's phone and the contact's email, but not against Login.
				conditions.Add(@"(u.""Name"" ILIKE :like OR c.""PhoneNumber""  ILIKE :like OR c.""Email"" ILIKE :like)");
            }
            if (request.Types.FastAny())
            {
				conditions.Add(@"aa.""AuthActionType"" IN (" + string.Join(",", request.Types.Select(x => (int)x)) + ")");
            }
			if (request.UserIds.FastAny())
			{
				conditions.Add(@"aa.""UserId"" " + @"IN (" + string.Join(",", request.UserIds) + ")");
			}
            if (request.DateFrom.HasValue)
            {
				// Both date bounds are strict, so an action stamped exactly at DateFrom or DateTo
				// is excluded.
				conditions.Add(@"aa.""Date"" > :dateFrom");
            }
            if (request.DateTo.HasValue)
            {
				conditions.Add(@"aa.""Date"" < :dateTo");
            }
            if (request.CustomerIds.FastAny())
            {
				// Filters on the customer of the joined user, not on any column of the action row.
				conditions.Add(@"u.""CustomerId"" " + @"IN (" + request.CustomerIds.ToInJoin(x => x.ToString()) + ")");
            }
            return conditions;
        }
    }
}
