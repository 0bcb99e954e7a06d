/*
 * Reads and writes usage statistics in SQL Server through Dapper: access-token, document and file
 * counts over a date range, per-owner file sizes by MIME type, daily per-customer activity rows
 * and per-user space metrics. Each method collects condition strings in a list, turns them into a
 * WHERE clause with GetWhere joined by " AND ", and opens and disposes its own connection from
 * RepositoryBase. The activity list and its total share GetUserActivityConditions, so both filter
 * rows the same way. UpdateUserActivity writes the daily rows that those two methods aggregate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Dal.Core;
using TORTELIO.Storage.Server.Dal.Core.Entites;

namespace TORTELIO.Storage.Server.Dal.Impl.Core
{
	public sealed class StatisticRepository: RepositoryBase, IStatisticRepository
	{
		/// <summary>
		/// Every instance uses the connection named by
		/// ConstsRepositories.R7StorageServerConnection.
		/// </summary>
		public StatisticRepository(): base(ConstsRepositories.R7StorageServerConnection)
		{
		}

		/// <summary>
		/// The window includes startDate and excludes endDate, and a null bound leaves that side
		/// open. The Today figures ignore both arguments and always start from UTC midnight of the
		/// current day.
		/// </summary>
		public StatisticResponse Get(DateTime? startDate, DateTime? endDate)
		{
			var result = new StatisticResponse();
			var conditions = new List<string>();
			var param = new DynamicParameters();
			if (startDate.HasValue) {
				param.Add("startDate", startDate);
				conditions.Add("[Timestamp] >= @startDate");
			}
			if (endDate.HasValue) {
				param.Add("endDate", endDate);
				conditions.Add("[Timestamp] < @endDate");
			}
			// The {0} slot receives a WHERE clause. Each result row is one user and that user's
			// token count, mapped to Tuple Item1 and Item2 through the column aliases.
			var usersQ = "SELECT  [UserId] as [Item1], count([Id]) as [Item2]  FROM [dbo].[AccessTokens] with(nolock) {0} GROUP BY [UserId]";
			var docQ = "SELECT  count([Id])   FROM [dbo].[Documents] with(nolock) " + conditions.GetWhere(" AND ");
			var fileQ = "SELECT  count([Id])   FROM [dbo].[Files] with(nolock) " + conditions.GetWhere(" AND ");

			var uq = string.Format(usersQ, conditions.GetWhere(" AND "));
			using (var conn = GetConnection()) {
				var users = conn.Query<Tuple<int, int>>(uq, param).ToList();
				// With no matching tokens, the user counts keep their default values. Example:
				// rows (5,3) and (9,1) give UniqueUsersCount 2 and UsersCount 4.
				if (users.Any()) {
					result.UniqueUsersCount = users.Count;
					result.UsersCount = users.Sum(x => x.Item2);
				}
				// The document and file counts reuse the same parameter object and Timestamp
				// conditions as the user query.
				result.DocumentsCount = conn.ExecuteScalar<long>(docQ, param);
				result.FilesCount = conn.ExecuteScalar<long>(fileQ, param);
				// This reuses the user template with its own filter and its own anonymous
				// parameter, so the caller's range has no effect on it.
				var todayQ = string.Format(usersQ, " WHERE [Timestamp] >= @startDate");

				var todayUsers = conn.Query<Tuple<int, int>>(todayQ, new { startDate = DateTime.UtcNow.Date }).ToList();
				if (todayUsers.Any()) {
					result.TodayUniqueUsersCount = todayUsers.Count;
					result.TodayUsersCount = todayUsers.Sum(x => x.Item2);
				}
			}

			return result;
		}

		/// <summary>
		/// Files are grouped by owner and MIME type, with Size being the summed size divided by
		/// 1024, and the largest totals come first. Each filter is added only when its argument has
		/// a value.
		/// </summary>
		public List<TORTELIO.Storage.Server.Dal.Core.UserStatistics> GetUser(DateTime? startDate, DateTime? endDate, long? userId)
		{
			var conditions = new List<string>();
			var param = new DynamicParameters();
			if (startDate.HasValue) {
				param.Add("startDate", startDate);
				conditions.Add("[Timestamp] >= @startDate");
			}
			if (endDate.HasValue) {
				param.Add("endDate", endDate);
				conditions.Add("[Timestamp] < @endDate");
			}
			if (userId.HasValue) {
				param.Add("@userId", userId);
				conditions.Add("[OwnerId] = @userId");
			}

			var query = "SELECT SUM([Size])/1024 as [Size],Count([Id]) as [Count], [OwnerId], [MimeType]  FROM [dbo].[Files] WITH(nolock) " + conditions.GetWhere(" AND ") + " GROUP BY [OwnerId],[MimeType]  order by SUM([Size]) desc";
			using (var conn = GetConnection()) {
				return conn.Query<TORTELIO.Storage.Server.Dal.Core.UserStatistics>(query, param).ToList();
			}
		}

		/// <summary>
		/// Returns one page of per-day sums across the selected customers. sortOrder 0 sorts
		/// ascending and any other value descending, and an unlisted sortField keeps the Date sort.
		/// Only these fixed column names are spliced into the SQL text; values travel as
		/// parameters.
		/// </summary>
		public IEnumerable<UserActivity> GetUserActivity(IEnumerable<int> customers, int count, int offset, DateTime? from, DateTime? to, int sortOrder, UserActivitySort sortField)
		{
			var conditions = GetUserActivityConditions(customers, from, to);

			string sortParam = "Date";
			string order = "DESC";
			switch (sortField) {
				case UserActivitySort.Date:
					sortParam = "Date";
					break;
				case UserActivitySort.Visitors:
					sortParam = "Visitors";
					break;
				case UserActivitySort.Files:
					sortParam = "Files";
					break;
				case UserActivitySort.Auth:
					sortParam = "Auths";
					break;
				case UserActivitySort.Documents:
					sortParam = "Documents";
					break;
				default:
					break;
			}
			if (sortOrder == 0) {
				order = "ASC";
			}

			var query = "SELECT [Date], SUM(Visitors) as Visitors, SUM(Auths) as Auths, SUM(Documents) as Documents, SUM(Files) as Files FROM [dbo].[UserActivityStatistics] with(nolock) "
				+ conditions.GetWhere(" AND ") + " GROUP BY Date ORDER BY " + sortParam + " " + order
				+ " OFFSET @offset ROWS FETCH NEXT @count ROWS ONLY";
			using (var conn = GetConnection()) {
				// Dapper expands the customers sequence for the "in @customers" condition, which
				// is only present when the sequence has items.
				return conn.Query<UserActivity>(query,
					new { 
						customers,
						from = from?.AddHours(3), //local +3h
						to = to?.AddHours(3), //local +3h
						offset,
						count
					}).ToList();
			}
		}

		/// <summary>
		/// An empty customer sequence adds no customer filter, so all customers are included.
		/// </summary>
		List<string> GetUserActivityConditions(IEnumerable<int> customers, DateTime? from, DateTime? to)
		{
			var conditions = new List<string>();
			if (customers.FastAny()) {
				conditions.Add("CustomerId in @customers");
			}
			if (from.HasValue) {
				conditions.Add("Date >= @from");
			}
			if (to.HasValue) {
				conditions.Add("Date <= @to");
			}

			return conditions;
		}

		public UserActivity GetUserActivityTotal(IEnumerable<int> customers, DateTime? from, DateTime? to)
		{
			var conditions = GetUserActivityConditions(customers, from, to);

			// The inner query collapses rows to one per Date, and the outer query counts those
			// days and sums them. Count therefore equals the number of rows GetUserActivity can
			// page through with the same filter.
			var query = "SELECT COUNT(*)  as Count, SUM(inn.Visitors) as Visitors, SUM(inn.Auths) as Auths, SUM(inn.Documents) as Documents, SUM(inn.Files) as Files FROM ("
				+ "\tSELECT SUM(Visitors) as Visitors, SUM(Auths) as Auths, SUM(Documents) as Documents, SUM(Files) as Files FROM [dbo].[UserActivityStatistics] "
				+ conditions.GetWhere(" AND ") + " GROUP BY Date) as inn";
			using (var conn = GetConnection()) {
				// An aggregate without GROUP BY yields one row even when nothing matches, with
				// null sums, so First has a row to take.
				return conn.Query<UserActivity>(query,
					new {
						customers,
						from = from?.AddHours(3), //add local offset
						to = to?.AddHours(3)
					}).First();
			}
		}

		/// <summary>
		/// Users with Status -1 are excluded, and the default sort is used memory. Customer ids are
		/// written into the SQL text as integer strings rather than passed as parameters.
		/// </summary>
		public IEnumerable<UserSpaceStatistics> GetUsersSpace(IEnumerable<int> customers, int count, int offset, UserMetricsSort sortField, int sortOrder)
		{
            var conditions = new List<string>() {
                "u.[Status] <> -1",
            };
			if (customers.FastAny()) {
				conditions.Add("u.CustomerId IN (" + customers.ToInJoin(x => x.ToString()) + ")");
			}

            var sortParam = "m.[UsedMemory]";
			switch (sortField) {
				case UserMetricsSort.User: sortParam = "u.[Name]"; break;
				case UserMetricsSort.FilesCount: sortParam = "m.[FilesCount]"; break;
				case UserMetricsSort.DocumentsCount: sortParam = "m.[DocumentsCount]"; break;
			}
			var s = "DESC";
			if(sortOrder == 0) {
				s = "ASC";
			}

			var query = "SELECT m.UserId, m.UsedMemory as Size, m.FilesCount, m.DocumentsCount, u.Name FROM [dbo].[UserMetrics] m with(nolock) " +
                "  JOIN [dbo].[Users] u with(nolock) ON u.Id = m.UserId " +
				" " + conditions.GetWhere(" AND ") +
				" ORDER BY " + sortParam + " " + s + "  OFFSET @offset ROWS FETCH NEXT @count ROWS ONLY ";

			using (var conn = GetConnection()) {
				return conn.Query<UserSpaceStatistics>(query, new { count, offset });
			}
		}

		/// <summary>
		/// This applies the same filter as GetUsersSpace without paging, so Count matches the
		/// number of rows that paging walks through.
		/// </summary>
		public UserSpaceStatistics GetUsersSpaceTotal(IEnumerable<int> customers)
		{
            var conditions = new List<string>() {
                "u.[Status] <> -1",
            };
			if (customers.FastAny()) {
				conditions.Add("u.CustomerId IN (" + customers.ToInJoin(x => x.ToString()) + ")");
			}

			var query = "SELECT Count(*) as Count, SUM(m.UsedMemory) as Size, SUM(m.FilesCount) as FilesCount, SUM(m.DocumentsCount) as DocumentsCount FROM [dbo].[UserMetrics] m with(nolock) JOIN [dbo].[Users] u ON u.Id = m.UserId " +
				" " + conditions.GetWhere(" AND ") +
				" ";

			using (var conn = GetConnection()) {
				return conn.Query<UserSpaceStatistics>(query).FirstOrDefault();
			}
		}

		/// <summary>
		/// Returns the single row for that day and customer, or null when there is none.
		/// </summary>
		public UserActivity GetUserActivity(DateTime date, int customerId)
		{
			var query = "SELECT [Date],[CustomerId], [Visitors], [Auths], [Documents], [Files] FROM [dbo].[UserActivityStatistics] with(nolock) WHERE Date = @date AND CustomerId = @customerId";
			using (var conn = GetConnection()) {
				return conn.Query<UserActivity>(query, new { date, customerId }).FirstOrDefault();
			}
		}

		/// <summary>
		/// The batch updates the row keyed by Date and CustomerId and inserts it only if it does
		/// not exist. Stored counts are replaced with the given values, not incremented.
		/// </summary>
		public void UpdateUserActivity(UserActivity activity)
		{
			var query = "UPDATE [dbo].[UserActivityStatistics] SET Visitors = @visitors, Auths=@auths, Documents = @documents, Files = @files WHERE Date = @date and CustomerId = @customerId; "
				+ "INSERT INTO [dbo].[UserActivityStatistics](Date,CustomerId,Visitors,Auths,Documents,Files) SELECT @date,@customerId,@visitors,@auths,@documents,@files WHERE NOT EXISTS( SELECT TOP 1 1 FROM [dbo].[UserActivityStatistics] WHERE Date = @date AND CustomerId = @customerId);";
			using (var conn = GetConnection()) {
				conn.Query(query, new {
					date = activity.Date, customerId = activity.CustomerId, activity.Visitors, activity.Auths, activity.Documents, activity.Files
				});
			}
		}
	}
}
