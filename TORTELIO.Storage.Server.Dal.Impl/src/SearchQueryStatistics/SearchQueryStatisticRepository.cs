/*
 * Counts search queries per customer and links each query to the users who ran it. A query is
 * identified by the MD5 of its lower-cased text together with the customer id, so "Report" and
 * "report" share one row and one count. Save creates the row if it is missing, adds one to its
 * count, links the user in one batch and returns the row id. Increement and Link do those last two
 * steps separately for an existing statistic. The reads list a customer's queries by count or by
 * text match, a user's linked queries by link time, or one linked query by hash.
 */
using TORTELIO.Storage.Server.Dal.SearchQueryStatistics;
using TORTELIO.Storage.Server.Common.Extensions;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal;
using System.Collections.Generic;
using Dapper;
using System.Data;
using System.Linq;

namespace TORTELIO.Storage.Server.Dal.Impl.SearchQueryStatistics
{
    public sealed class SearchQueryStatisticRepository : RepositoryBase, ISearchQueryStatisticRepository
    {
        public SearchQueryStatisticRepository () : base(ConstsRepositories.R7StorageServerConnection)
        {
        }

        /// <summary>
        /// This returns all of the customer's queries with the highest count first and applies no
        /// row limit.
        /// </summary>
        public List<SearchQueryStatistic> GetMostPopular(User user){
			var sql=@"SELECT [Id]
						  ,[Query]
						  ,[Hash]
						  ,[CustomerId]
						  ,[Count]
						  ,[Timestamp]
					  FROM [dbo].[SearchQueryStatistics] with(nolock) WHERE [CustomerId]=@CustomerId 
					ORDER BY [Count] Desc";
            using (var db = GetConnection())
            {
                return
                    db.Query<SearchQueryStatistic>(sql, new { CustomerId = user.CustomerId }, commandType: CommandType.Text, buffered: true).ToList();
            }
        }
        /// <summary>
        /// Rows are ordered by when the user was linked, newest first, but the returned Timestamp
        /// is the query row's own.
        /// </summary>
        public List<SearchQueryStatistic> GetLastUser(User user){
			var sql=@"SELECT sq.[Id]
						  ,sq.[Query]
						  ,sq.[Hash]
						  ,sq.[CustomerId]
						  ,sq.[Count]
						  ,sq.[Timestamp]
					  FROM [dbo].[SearchQueryStatisticUsers]  sqs with(nolock)
						INNER JOIN [dbo].[SearchQueryStatistics] sq with(nolock) ON sq.[Id]=sqs.[QueryId]
					WHERE [UserId]=@UserId 
					ORDER BY sqs.[Timestamp] Desc";
            using (var db = GetConnection())
            {
                return
                    db.Query<SearchQueryStatistic>(sql, new { UserId = user.Id }, commandType: CommandType.Text, buffered: true).ToList();
            }			
		}

        /// <summary>
        /// The batch inserts the query if its hash is new for the customer, looks up its id, adds
        /// one to Count and links the user once. The final SELECT returns the id that ExecuteScalar
        /// reads.
        /// </summary>
        public SearchQueryStatistic Save(string query, User user){
            var sql =@"DECLARE @queryid bigint;
				INSERT INTO [dbo].[SearchQueryStatistics]
					   ([Query],
						[Hash]
					   ,[CustomerId])
				 SELECT 
					   @Query
					   ,@Hash
					   ,@CustomerId
				WHERE NOT EXISTS(SELECT TOP 1 1 FROM [dbo].[SearchQueryStatistics] where [Hash]=@Hash AND [CustomerId]=@CustomerId)
				SELECT @queryid=[Id] FROM [dbo].[SearchQueryStatistics] with(nolock) where [Hash]=@Hash AND [CustomerId]=@CustomerId

			UPDATE [dbo].[SearchQueryStatistics] SET [Count]=[Count]+1 where [Id]=@queryid;

			INSERT INTO [dbo].[SearchQueryStatisticUsers]
					   ([QueryId]
					   ,[UserId])
				 SELECT 
					   @queryid
					   ,@UserId WHERE NOT EXISTS(SELECT TOP 1 1 FROM [dbo].[SearchQueryStatisticUsers] where [QueryId]=@queryid AND [UserId]=@UserId)
			SELECT @queryid;
   ";
           
            // Only Id is filled in from the database; the returned Count stays 0 even though the
            // stored count was just raised.
            var item = new SearchQueryStatistic(){ Query = query, Count=0, CustomerId =user.CustomerId, Hash = query.ToLowerInvariant().ComputeMd5String()};
			using (var db = GetConnection())
            {

                item.Id=  db.ExecuteScalar<long>(sql, new {Id=item.Id, Query=item.Query, Hash=item.Hash, CustomerId=item.CustomerId,UserId=  user.Id}, commandType: CommandType.Text);
			}
            return item;
        }

        /// <summary>
        /// A match is returned only if this user is linked to the query; otherwise FirstOrDefault
        /// gives null.
        /// </summary>
        public SearchQueryStatistic Get(string query, User user){
			var sql=@"SELECT sq.[Id]
						  ,sq.[Query]
						  ,sq.[Hash]
						  ,sq.[CustomerId]
						  ,sq.[Count]
						  ,sq.[Timestamp]
					  FROM [dbo].[SearchQueryStatisticUsers]  sqs with(nolock)
						INNER JOIN [dbo].[SearchQueryStatistics] sq with(nolock) ON sq.[Id]=sqs.[QueryId]
					WHERE [UserId]=@UserId AND sq.[Hash] =@Hash
					ORDER BY [Count] Desc";
            using (var db = GetConnection())
            {
                return
                    db.Query<SearchQueryStatistic>(sql, new { UserId = user.Id, Hash = (query?.ToLowerInvariant()).ComputeMd5String()}, commandType: CommandType.Text, buffered: true).FirstOrDefault();
            }
									
		}
	   
		/// <summary>
		/// The row is matched by hash and customer, not by Id, and nothing happens when no row
		/// matches.
		/// </summary>
		public void Increement( SearchQueryStatistic queryStatistic){
			var sql =@"UPDATE  [dbo].[SearchQueryStatistics] SET [Count]= [Count]+1 where [Hash]=@Hash AND [CustomerId]=@CustomerId";
			using (var db = GetConnection())
            {
                				
                db.ExecuteScalar(sql, new { Hash = queryStatistic.Hash, CustomerId = queryStatistic.CustomerId }, commandType: CommandType.Text);
			}
		}

		/// <summary>
		/// The NOT EXISTS guard makes repeated calls for the same query and user add only one link.
		/// The statistic must carry a saved Id.
		/// </summary>
		public void Link(SearchQueryStatistic queryStatistic, User user){
			var sql =@"INSERT INTO [dbo].[SearchQueryStatisticUsers]				
					   ([QueryId]
					   ,[UserId])
				 SELECT 
					   @id
					   ,@UserId WHERE NOT EXISTS(SELECT TOP 1 1 FROM [dbo].[SearchQueryStatisticUsers] where [QueryId]=@id AND [UserId]=@UserId)
";
			using (var db = GetConnection())
            {
                				
                db.ExecuteScalar(sql, new { id = queryStatistic.Id, UserId = user.Id}, commandType: CommandType.Text);
			}
		}

        /// <summary>
        /// The text is wrapped in % wildcards, so "port" matches "Report". Any % or _ typed in the
        /// query also acts as a wildcard.
        /// </summary>
        public List<SearchQueryStatistic> Like(string query, User user){
			var sql=@"SELECT [Id]
						  ,[Query]
						  ,[Hash]
						  ,[CustomerId]
						  ,[Count]
						  ,[Timestamp]
					  FROM [dbo].[SearchQueryStatistics] with(nolock) WHERE [CustomerId]=@CustomerId AND [Query] like @query 
					ORDER BY [Count] Desc";
            using (var db = GetConnection())
            {
                return
                    db.Query<SearchQueryStatistic>(sql, new { CustomerId = user.CustomerId, query = "%"+query+"%"}, commandType: CommandType.Text, buffered: true).ToList();
            }
        }
    }
}
