/*
 * Reads and writes usage statistics in PostgreSQL through Dapper: access-token activity per user,
 * document and file counts, file storage per owner and MIME type, daily activity per customer, and
 * per-user space metrics. Each public method opens its own connection with GetConnection from
 * RepositoryBase and builds SQL from a list of optional condition strings. It runs the query and
 * maps the columns by name onto the result types. Date bounds go in as named parameters, while
 * customer IDs and the deleted status are written into the SQL as integer literals.
 * UpdateUserActivity and the GetUserActivity overload taking a date and customer work on the same
 * daily row, keyed by date and customer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Npgsql;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Dal.Core;
using TORTELIO.Storage.Server.Dal.Core.Entites;
using UserStatus = TORTELIO.Storage.Server.Contracts.Models.UserStatus;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Core
{
    public sealed class StatisticRepository : RepositoryBase, IStatisticRepository
    {
        /// <summary>
        /// Ties the base repository to the connection named by
        /// ConstsRepositories.R7StorageServerConnection.
        /// </summary>
        public StatisticRepository(IConnectionProvider connectionProvider) : base ( connectionProvider, ConstsRepositories.R7StorageServerConnection )
        {
        }

        /// <summary>
        /// Counts rows in AccessTokens, Documents and Files within the optional range, from
        /// startDate inclusive to endDate exclusive. It also counts today's token activity, which
        /// ignores that range. User counts keep their StatisticResponse defaults when no token rows
        /// match.
        /// </summary>
        public StatisticResponse Get ( DateTime? startDate, DateTime? endDate )
        {
            var res = new StatisticResponse ();
            // The first three queries share this condition list and these parameters, so every
            // table they filter needs a "Timestamp" column.
            var where = new List<string> ();
            var parameters = new DynamicParameters ();

            if ( startDate.HasValue )
            {
                parameters.Add ( "startDate", startDate );
                where.Add ( $"\"Timestamp\" >= :startDate" );

            }
            if ( endDate.HasValue )
            {
                parameters.Add ( "endDate", endDate );
                where.Add ( $"\"Timestamp\" < :endDate" );
            }

            // Get users activity
            var query =
                $@"SELECT 
                    ""UserId"" ""Item1"", count(""Id"") as ""Item2""
                FROM public.""AccessTokens""
                {SqlHelper.GetWhere ( where )}
                GROUP BY ""UserId""";

            using ( var c = GetConnection () )
            {
                // Each row is one user and the number of their tokens. For example, rows (5, 3)
                // and (9, 2) give UniqueUsersCount 2 and UsersCount 5.
                var uniqueUsers = c.Query<Tuple<long, long>> ( query, parameters ).ToList ();
                if ( uniqueUsers.Any () )
                {
                    res.UniqueUsersCount = uniqueUsers.Count;
                    res.UsersCount = uniqueUsers.Sum ( x => x.Item2 );
                }

                // Get documents
                query =
                    $@"SELECT 
                        count(""Id"")
                    FROM public.""Documents""
                    " + SqlHelper.GetWhere ( where );
                // ExecuteScalar reads the single count value, which is 0 when no rows match.
                res.DocumentsCount = c.ExecuteScalar<long> ( query, parameters );

                // Get files
                query =
                    $@"SELECT 
                        count(""Id"")
                    FROM public.""Files""
                    " + SqlHelper.GetWhere(where);
                res.FilesCount = c.ExecuteScalar<long> ( query, parameters );

                // Get today users activity
                var todayWhere = " WHERE \"Timestamp\" >= @startDate";
                query =
                    $@"SELECT 
                        ""UserId"" ""Item1"", count(""Id"") as ""Item2""
                    FROM public.""AccessTokens""
                    {todayWhere}
                    GROUP BY ""UserId""";

                // Today starts at midnight UTC of the current date, so startDate and endDate play
                // no part here. The anonymous object supplies its own startDate value.
                var uniquetodayUsers = c.Query<Tuple<long, long>> ( query, new { startDate = DateTime.UtcNow.Date } ).ToList ();
                if ( uniquetodayUsers.Any () )
                {
                    res.TodayUniqueUsersCount = uniquetodayUsers.Count;
                    res.TodayUsersCount = uniquetodayUsers.Sum ( x => x.Item2 );
                }
            }

            return res;
        }

        /// <summary>
        /// Groups Files by owner and MIME type and reports the summed size divided by 1024, with
        /// largest raw totals first. Rows can be narrowed by the timestamp range and by one owner.
        /// </summary>
        public List<UserStatistics> GetUser ( DateTime? startDate, DateTime? endDate, long? userId )
        {
            //Files per user + metering
            var where = new List<string> ();
            var parameters = new DynamicParameters ();

            if ( startDate.HasValue )
            {
                parameters.Add ( "startDate", startDate );
                where.Add ( $"\"Timestamp\" >= @startDate" );
            }
            if ( endDate.HasValue )
            {
                parameters.Add ( "endDate", endDate);
                where.Add ( $"\"Timestamp\" < @endDate" );
            }
            if ( userId.HasValue )
            {
                parameters.Add ( ":userId", userId );
                where.Add ( $"\"OwnerId\" = :userId" );
            }

            using ( var c = GetConnection () )
            {
                var query =
                    $@"SELECT SUM(""Size"")/1024 as ""Size"",Count(""Id"") as ""Count"", ""OwnerId"", ""MimeType"" 
                FROM public.""Files"" 
                {SqlHelper.GetWhere ( where )}
                GROUP BY ""OwnerId"",""MimeType""
                order by SUM(""Size"") desc";
                // Columns Size, Count, OwnerId and MimeType map onto UserStatistics properties by
                // name.
                return c.Query<UserStatistics> ( query, parameters ).ToList ();
            }
        }

        /// <summary>
        /// Returns one page of per-date activity, summed over the selected customers. sortField
        /// picks the ordering column, and sortOrder 0 gives ascending order while any other value
        /// gives descending.
        /// </summary>
        public IEnumerable<UserActivity> GetUserActivity ( IEnumerable<int> customers, 
            int count, int offset, DateTime? from, DateTime? to, int sortOrder, UserActivitySort sortField )
        {
            var where = GetUserActivityConditions ( customers, from, to );

            var sortFieldQ = "\"Date\"";
            var sortOrderQ = "DESC";

            // The chosen column is written straight into the SQL, so only the fixed strings in
            // this switch can reach it. Enum values with no case keep the "Date" default.
            switch ( sortField )
            {
                case UserActivitySort.Date:
                    sortFieldQ = "\"Date\"";
                    break;

                case UserActivitySort.Visitors:
                    sortFieldQ = "Visitors";
                    break;

                case UserActivitySort.Files:
                    sortFieldQ = "Files";
                    break;

                case UserActivitySort.Auth:
                    sortFieldQ = "Auths";
                    break;

                case UserActivitySort.Documents:
                    sortFieldQ = "Documents";
                    break;
            }

            if ( sortOrder == 0 )
            {
                sortOrderQ = "ASC";
            }

            var query = 
                $@"SELECT 
                    ""Date"", SUM(""Visitors"") as Visitors, SUM(""Auths"") as Auths, SUM(""Documents"") as Documents, SUM(""Files"") as Files
                FROM public.""UserActivityStatistics""
                {SqlHelper.GetWhere (where)}
                GROUP BY ""Date""
                ORDER BY {sortFieldQ} {sortOrderQ} LIMIT :count OFFSET :offset";

            using ( var c = GetConnection () )
            {
                // from and to are always passed, even when no condition refers to them, along with
                // the paging values count and offset.
                return c.Query<UserActivity> ( query, new { from = from, to = to, offset, count } ).ToList ();
            }
        }

        /// <summary>
        /// GetUserActivity and GetUserActivityTotal both use these conditions. Both date bounds are
        /// inclusive here, unlike the exclusive end in Get. Customer IDs are written into the IN
        /// list as literal integers.
        /// </summary>
        private List<string> GetUserActivityConditions ( IEnumerable<int> customers, DateTime? from, DateTime? to )
        {
            var where = new List<string> ();

            if ( customers.FastAny () )
            {
                where.Add ( $"\"CustomerId\" IN ({customers.ToInJoin ( x => x.ToString () )})" );
            }

            if ( from != null )
            {
                where.Add ( $"\"Date\" >= :from" );
            }

            if ( to != null )
            {
                where.Add ( $"\"Date\" <= :to" );
            }

            return where;
        }

        /// <summary>
        /// The inner query sums each column per date. The outer query counts those dates and adds
        /// up the daily sums. For example, two dates with Visitors 4 and 6 give Count 2 and
        /// Visitors 10.
        /// </summary>
        public UserActivity GetUserActivityTotal ( IEnumerable<int> customers, DateTime? from, DateTime? to )
        {
            var where = GetUserActivityConditions ( customers, from, to );

            var query =
                $@"SELECT 
                    COUNT(*)  as Count, SUM(inn.Visitors) as Visitors, SUM(inn.Auths) as Auths, SUM(inn.Documents) as Documents, SUM(inn.Files) as Files
                FROM (
	                SELECT SUM(""Visitors"") as Visitors, SUM(""Auths"") as Auths, SUM(""Documents"") as Documents, SUM(""Files"") as Files
	                from public.""UserActivityStatistics"" 
	                {SqlHelper.GetWhere ( where )}
	                GROUP BY ""Date"") as inn";
            
            using ( var c = GetConnection () )
            {
                // An aggregate with no GROUP BY always returns exactly one row, so First has a row
                // to read.
                return c.Query<UserActivity> ( query, new { from = from, to = to } ).First ();
            }
        }

        /// <summary>
        /// Returns one page of per-user metrics with user names, leaving out users whose status is
        /// Deleted. Results are sorted by UsedMemory unless sortField picks another column, in
        /// descending order unless sortOrder is 0.
        /// </summary>
        public IEnumerable<UserSpaceStatistics> GetUsersSpace ( IEnumerable<int> customers,
            int count, int offset, UserMetricsSort sortField, int sortOrder )
        {
            var where = new List<string> () { $"u.\"Status\" <> {(int)UserStatus.Deleted}" };
            if ( customers.FastAny () )
            {
                where.Add ( $"u.\"CustomerId\" IN ({customers.ToInJoin ( x => x.ToString () )})" );
            }

            var sortFieldQ = "m.\"UsedMemory\"";
            switch ( sortField )
            {
                case UserMetricsSort.User:
                    sortFieldQ = "u.\"Name\"";
                    break;

                case UserMetricsSort.FilesCount:
                    sortFieldQ = "m.\"FilesCount\"";
                    break;

                case UserMetricsSort.DocumentsCount:
                    sortFieldQ = "m.\"DocumentsCount\"";
                    break;
            }

            var sortOrderQ = "DESC";
            if ( sortOrder == 0 )
            {
                sortOrderQ = "ASC";
            }

            var query = 
                $@"SELECT 
                    m.""UserId"", m.""UsedMemory"" as Size, m.""FilesCount"", m.""DocumentsCount"", u.""Name"" 
                    FROM public.""UserMetrics"" m
                    JOIN public.""Users"" u ON u.""Id"" = m.""UserId""
                    {SqlHelper.GetWhere (where)}
                    ORDER BY {sortFieldQ} {sortOrderQ}
                    LIMIT :count OFFSET :offset";

            using ( var c = GetConnection () )
            {
                // Dapper's default buffered query reads all rows before the using block disposes
                // the connection, so the caller can enumerate the result afterwards.
                return c.Query<UserSpaceStatistics> ( query, new { count, offset } );
            }
        }

        /// <summary>
        /// Totals the same set of users as GetUsersSpace, without paging. Count is the number of
        /// joined user rows.
        /// </summary>
        public UserSpaceStatistics GetUsersSpaceTotal ( IEnumerable<int> customers )
        {
            var where = new List<string> () { $"u.\"Status\" <> {(int)UserStatus.Deleted}" };
            if ( customers.FastAny () )
            {
                where.Add ( $"u.\"CustomerId\" IN ({customers.ToInJoin ( x => x.ToString () )})" );
            }

            var query =
                $@"SELECT 
                    Count(*) as Count, SUM(m.""UsedMemory"") as Size, SUM(m.""FilesCount"") as FilesCount, SUM(m.""DocumentsCount"") as DocumentsCount
                    FROM public.""UserMetrics"" m
                    JOIN public.""Users"" u ON u.""Id"" = m.""UserId""
                    {SqlHelper.GetWhere (where)} ";

            using ( var c = GetConnection () )
            {
                // Every filter is written into the SQL as a literal, so the query takes no
                // parameters.
                return c.Query<UserSpaceStatistics> ( query ).FirstOrDefault ();
            }
        }

        /// <summary>
        /// Reads the single row for this date and customer, or the default when there is none.
        /// </summary>
        public UserActivity GetUserActivity ( DateTime date, int customerId )
        {
            var query =
                @"SELECT ""Date"",""CustomerId"", ""Visitors"", ""Auths"", ""Documents"", ""Files"" 
                FROM public.""UserActivityStatistics""
                WHERE ""Date"" = :date AND ""CustomerId"" = :customerId
                LIMIT 1";

            using ( var c = GetConnection () )
            {
                return c.QueryFirstOrDefault<UserActivity> ( query, new { date = date, customerId = customerId } );
            }
        }

        /// <summary>
        /// Upsert done as two statements in one batch. The UPDATE changes a row that already
        /// exists, and the INSERT adds the row only when none exists for this date and customer.
        /// </summary>
        public void UpdateUserActivity ( UserActivity activity )
        {
            var query =
                @"UPDATE public.""UserActivityStatistics"" SET ""Visitors"" = :visitors, ""Auths""=:auths, ""Documents"" = :documents, ""Files"" = :files
                WHERE ""Date"" = :date and ""CustomerId"" = :customerId;
                INSERT INTO public.""UserActivityStatistics""(""Date"",""CustomerId"",""Visitors"",""Auths"",""Documents"",""Files"")
                SELECT :date,:customerId,:visitors,:auths,:documents,:files
                WHERE NOT EXISTS( SELECT ""Date"" FROM public.""UserActivityStatistics"" WHERE ""Date"" = :date AND ""CustomerId"" = :customerId);";

            using ( var c = GetConnection () )
            {
                c.Execute ( query, new
                {
                    date = activity.Date,
                    customerId = activity.CustomerId,
                    visitors = activity.Visitors,
                    auths = activity.Auths,
                    documents = activity.Documents,
                    files = activity.Files
                } );
            }
        }
    }
}
