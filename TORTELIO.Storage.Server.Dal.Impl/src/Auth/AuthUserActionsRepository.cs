/*
 * Records authentication actions as rows and reads them back as a filtered, sorted, paged list
 * along with a matching total count. GetList and GetListCount both build their WHERE clause
 * through GetConditions, so the count always describes the same set of rows the pages are taken
 * from. Both queries inner-join actions to Users and Contacts, so an action without a matching
 * user or contact row appears in neither.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Dapper;
using TORTELIO.Storage.Server.Dal.Auth;
using System.Linq;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Helpers;

namespace TORTELIO.Storage.Server.Dal.Impl.Auth
{
	public class AuthUserActionsRepository : RepositoryBase, IAuthUserActionsRepository
	{
		public AuthUserActionsRepository() : base(ConstsRepositories.R7StorageServerConnection)
		{
		}

		public void Add(AuthUserAction action)
		{
			var queryText = @"	INSERT INTO [dbo].[AuthUserActions]([AuthActionType],[UserId],[Login],[Os],[Browser],[DeviceType],[Ip],[Date])
							VALUES(@AuthActionType,@UserId,@Login,@Os,@Browser,@DeviceType,@Ip,@Date)";

			using (var conn = GetConnection())
			{
				// The enum fields are cast to int, so the table holds their numeric values; the
				// insert's result set is discarded.
				conn.Query(queryText, new
				{
					AuthActionType = (int)action.AuthActionType,
					UserId = action.UserId,
					Login = action.Login,
					Os = action.Os,
					Browser = action.Browser,
					DeviceType = (int)action.DeviceType,
					Ip = action.Ip,
					Date = action.Date
				}, commandType: CommandType.Text);
			}
		}

		public IEnumerable<AuthUserAction> GetList(AuthUserActionsConditions request)
		{
			var top = string.Empty;
			var offset = string.Empty;

			// Offset 0 takes the first Count rows with TOP; any other offset uses OFFSET/FETCH
			// instead, e.g. Offset 40 and Count 20 return rows 41 to 60 in sort order.
			if (request.Offset == 0)
			{
				top = string.Format(" TOP({0}) ", request.Count);
			}
			else
			{
				offset += string.Format(" OFFSET {0} ROWS FETCH NEXT {1} ROWS ONLY", request.Offset, request.Count);
			}

			string sortField;
			// None and any unlisted value sort by date; Name sorts by the user's name, falling
			// back to the stored login when it is null.
			switch (request.SortField)
			{
				case AuthUserActionsSortField.ActionType:
					sortField = "aa.[AuthActionType]";
					break;
				case AuthUserActionsSortField.Ip:
					sortField = "aa.[Ip]";
					break;
				case AuthUserActionsSortField.Os:
					sortField = "aa.[Os]";
					break;
				case AuthUserActionsSortField.Browser:
					sortField = "aa.[Browser]";
					break;
				case AuthUserActionsSortField.None:
					sortField = "aa.[Date]";
					break;
				case AuthUserActionsSortField.Device:
					sortField = "aa.[DeviceType]";
					break;
				case AuthUserActionsSortField.Name:
					sortField = "ISNULL(u.[Name],aa.[Login])";
					break;
				default:
					sortField = "aa.[Date]";
					break;
			}

			var conditions = GetConditions(request, out var likeQuery);

			// The Name returned is the contact's FullName, not the u.Name expression that Name
			// sorting uses.
			var queryText = @"	SELECT " + top + @" aa.[AuthActionType],aa.[UserId],aa.[Os],aa.[Browser],aa.[DeviceType],aa.[Ip],aa.[Date], c.[FullName] as Name
							FROM [dbo].[AuthUserActions] aa with(nolock)
							JOIN [dbo].[Users] u with(nolock) ON u.Id = aa.UserId 
							JOIN [dbo].[Contacts] c with(nolock) ON c.Id = u.ContactId
							" + SqlHelper.GetWhere(conditions) + @"
							ORDER BY " + sortField + @" " + (request.SortDirection == SortMode.Desc ? "DESC" : "ASC") + " " + offset;

			// The search text is wrapped in % so it matches anywhere in a value; the pattern is
			// bound even when no condition refers to it.
			using (var conn = GetConnection())
				return conn.Query<AuthUserAction>(queryText, new { request.DateFrom, request.DateTo, like = $"%{request.Query}%" }, commandType: CommandType.Text);
		}

		/// <summary>
		/// Uses the same conditions as GetList but applies no paging or ordering, so it counts
		/// every matching row.
		/// </summary>
		public int GetListCount(AuthUserActionsConditions request)
		{
			var conditions = GetConditions(request, out var likeQuery);

			var queryText = @"	SELECT Count(*) 
							FROM [dbo].[AuthUserActions] aa with(nolock)
							JOIN [dbo].[Users] u with(nolock) ON u.Id = aa.UserId
							JOIN [dbo].[Contacts] c with(nolock) ON c.Id = u.ContactId
							" + SqlHelper.GetWhere(conditions);


			using (var conn = GetConnection())
				return conn.QuerySingle<int>(queryText, new { request.DateFrom, request.DateTo, like = $"%{request.Query}%" }, commandType: CommandType.Text);
		}

		/// <summary>
		/// Each filter adds a predicate only when it is set, and SqlHelper.GetWhere combines the
		/// list. Type values are inlined as numbers, e.g. Types {1, 3} becomes "aa.AuthActionType
		/// IN (1,3)".
		/// </summary>
		private List<string> GetConditions(AuthUserActionsConditions request, out string like)
		{
			like = string.Empty;

			var result = new List<string>();

			if (!string.IsNullOrEmpty(request.Query))
			{
				result.Add("(u.Name like @like OR c.PhoneNumber  like @like OR c.Email like @like)");
			}

			if (request.Types.FastAny())
			{
				result.Add($@"aa.AuthActionType IN ({String.Join(",", request.Types.Select(x => (int)x))})");
			}

			if (request.UserIds.FastAny())
			{
				result.Add($@"aa.UserId IN ({String.Join(",", request.UserIds)})");
			}

			// Both date bounds are strict, so an action stamped exactly at DateFrom or DateTo is
			// left out.
			if (request.DateFrom != null)
			{
				result.Add("aa.Date > @dateFrom");
			}

			if (request.DateTo != null)
			{
				result.Add("aa.Date < @dateTo");
			}

			if (request.CustomerIds.FastAny())
			{
				result.Add("u.[CustomerId] IN (" + request.CustomerIds.ToInJoin(x => x.ToString()) + ")");
			}

			return result;
		}
	}
}
