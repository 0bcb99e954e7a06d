/*
 * Records search queries per customer, links each query to the users who ran it, and reads them
 * back by popularity, by a user's recent links, by hash or by substring. Save lower-cases the
 * query and takes its MD5, and the pair of that hash and CustomerId picks the row, so queries that
 * differ only in case share one row. Save inserts the row if it is missing, adds one to Count and
 * links the user, all in one round trip. Increement and Link run the last two of those steps on
 * their own.
 */
using System.Collections.Generic;
using System.Linq;

using Dapper;

using TORTELIO.Storage.Server.Common.Extensions;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Dal.SearchQueryStatistics;

namespace TORTELIO.Storage.Dal.Postgre.Impl.SearchQueryStatistics
{
    public sealed class SearchQueryStatisticRepository : RepositoryBase, ISearchQueryStatisticRepository
    {
        public SearchQueryStatisticRepository (IConnectionProvider connectionProvider) : base (connectionProvider,
            ConstsRepositories.R7StorageServerConnection)
        {
        }

        /// <summary>
        /// Read all most popular searches for specified customer
        /// </summary>
        public List<SearchQueryStatistic> GetMostPopular (User user)
        {
            using var connection = GetConnection ();
            var sql = "SELECT \"Id\" ,\"Query\"  ,\"Hash\" ,\"CustomerId\" ,\"Count\" ,\"Timestamp\"  FROM public.\"SearchQueryStatistics\"  WHERE \"CustomerId\"=:CustomerId   ORDER BY \"Count\" Desc";
            // The anonymous object's CustomerId binds to :CustomerId. Rows come back with the
            // highest Count first, and the list is empty when the customer has no rows.
            return connection.Query<SearchQueryStatistic> (sql, new {user.CustomerId}).ToList ();
        }

        /// <summary>
        /// Read last searches for specifed user
        /// </summary>
        public List<SearchQueryStatistic> GetLastUser (User user)
        {
            using var connection = GetConnection ();
            // Sorting uses the link row's Timestamp from SearchQueryStatisticUsers, not the
            // statistic row's own Timestamp.
            var sql =
                @"SELECT sq.""Id"" ,sq.""Query"" ,sq.""Hash"" ,sq.""CustomerId"" ,sq.""Count"" ,sq.""Timestamp""  FROM public.""SearchQueryStatisticUsers""  sqs   INNER JOIN public.""SearchQueryStatistics"" sq  ON sq.""Id""=sqs.""QueryId"" WHERE ""UserId""=:UserId   ORDER BY sqs.""Timestamp"" Desc";
            return connection.Query<SearchQueryStatistic> (sql, new {UserId = user.Id}).ToList ();
        }

        /// <summary>
        /// Insert or increments then link with user
        /// </summary>
        public SearchQueryStatistic Save (string query, User user)
        {
            // "Foo" and "foo" give the same Hash, so both count against one row, whose Query keeps
            // the casing of the first insert.
            var searchQueryStatistic = new SearchQueryStatistic {Query = query, Count = 0, CustomerId = user.CustomerId, Hash = query.ToLowerInvariant().ComputeMd5String()};
            using (var connection = GetConnection ()) {
                // There are two statements. The INSERT adds a row only when none exists for this
                // Hash and CustomerId. CTE q then adds one to Count and returns the Id, CTE l adds
                // a user link only when missing, and the final SELECT yields that Id. A new query
                // is incremented right after its insert, so it ends at the column default plus
                // one.
                var sql =
                    @"INSERT INTO public.""SearchQueryStatistics"" (""Query"", ""Hash"" ,""CustomerId"") SELECT  :Query ,:Hash, :CustomerId WHERE NOT EXISTS(SELECT ""Id"" FROM public.""SearchQueryStatistics"" where ""Hash""=:Hash AND ""CustomerId""=:CustomerId); WITH q AS (UPDATE public.""SearchQueryStatistics"" SET ""Count""=""Count""+1 where ""Hash""=:Hash AND ""CustomerId""=:CustomerId RETURNING ""Id""), l AS (INSERT INTO public.""SearchQueryStatisticUsers"" (""QueryId"" ,""UserId"")  SELECT  q.""Id"" ,:UserId FROM q WHERE NOT EXISTS(SELECT ""Id"" FROM public.""SearchQueryStatisticUsers"" s where s.""QueryId""=q.""Id"" AND s.""UserId""=:UserId)) SELECT ""Id"" FROM q;";

                // ExecuteScalar reads the first column of the first row, which is the Id returned
                // from q.
                searchQueryStatistic.Id = connection.ExecuteScalar<long> (sql, new {
                    searchQueryStatistic.Id,
                    searchQueryStatistic.Query,
                    searchQueryStatistic.Hash,
                    searchQueryStatistic.CustomerId,
                    UserId = user.Id
                });
            }
            // Count on the returned object stays 0; the incremented value exists only in the
            // table.
            return searchQueryStatistic;
        }

        /// <summary>
        /// Hashes the lower-cased query, as Save does, so a query with capitals finds the row Save
        /// created for it.
        /// </summary>
        public SearchQueryStatistic Get (string query, User user)
        {
            using var connection = GetConnection ();
            var sql =
                @"SELECT sq.""Id"" ,sq.""Query""  ,sq.""Hash""  ,sq.""CustomerId"" ,sq.""Count"" ,sq.""Timestamp""  FROM public.""SearchQueryStatisticUsers""  sqs   INNER JOIN public.""SearchQueryStatistics"" sq  ON sq.""Id""=sqs.""QueryId""  WHERE ""UserId""=:UserId AND sq.""Hash"" =:Hash ORDER BY ""Count"" Desc";
            // FirstOrDefault gives null when this user has no link to a row with that hash. If
            // several linked rows match, the one with the highest Count wins.
            return connection.Query<SearchQueryStatistic> (sql, new {UserId = user.Id, Hash = query.ToLowerInvariant().ComputeMd5String()})
                .FirstOrDefault ();
        }

        /// <summary>
        /// Adds one to Count on the row that matches the statistic's Hash and CustomerId. Id is not
        /// used, and nothing changes when no row matches.
        /// </summary>
        public void Increement (SearchQueryStatistic queryStatistic)
        {
            using var connection = GetConnection ();
            var sql =
                @"UPDATE  public.""SearchQueryStatistics"" SET ""Count""= ""Count""+1 where ""Hash""=:Hash AND ""CustomerId""=:CustomerId";
            connection.ExecuteScalar (sql, new {queryStatistic.Hash, queryStatistic.CustomerId});
        }

        /// <summary>
        /// Adds the user link only when no link exists for this QueryId and UserId, so repeated
        /// calls leave one link. queryStatistic.Id must be a stored row's Id, such as the one Save
        /// or Get returns.
        /// </summary>
        public void Link (SearchQueryStatistic queryStatistic, User user)
        {
            using var connection = GetConnection ();
            var sql =
                @"INSERT INTO public.""SearchQueryStatisticUsers""	 (""QueryId"" ,""UserId"")  SELECT  :id ,:UserId WHERE NOT EXISTS(SELECT ""Id"" FROM public.""SearchQueryStatisticUsers"" where ""QueryId""=:id AND ""UserId""=:UserId)";
            var id = queryStatistic.Id;

            connection.ExecuteScalar (sql, new {id, UserId = user.Id});
        }

        public List<SearchQueryStatistic> Like (string query, User user)
        {
            using var connection = GetConnection ();
            var sql =
                "SELECT \"Id\" ,\"Query\" ,\"Hash\" ,\"CustomerId\"  ,\"Count\" ,\"Timestamp\"   FROM public.\"SearchQueryStatistics\"  WHERE \"CustomerId\"=:CustomerId AND \"Query\" like :query   ORDER BY \"Count\" Desc";
            // Wrapping in % matches the text anywhere, so "cat" finds "concatenate". PostgreSQL
            // LIKE is case-sensitive, unlike the lower-cased hash matching in Save.
            return connection.Query<SearchQueryStatistic> (sql, new {query = $"%{query}%", user.CustomerId}).ToList ();
        }
    }
}
