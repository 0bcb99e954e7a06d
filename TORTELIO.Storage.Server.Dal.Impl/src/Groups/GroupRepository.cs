/*
 * Inserts groups and reads them back either by customer or by a list of ids, opening a fresh
 * connection for each call.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Entities;
using Dapper;
using System.Linq;
using TORTELIO.Storage.Server.Dal.Groups;
using TORTELIO.Storage.Server.Contracts.Helpers;

namespace TORTELIO.Storage.Server.Dal.Impl.Groups
{
	public sealed class GroupRepository : RepositoryBase, IGroupRepository
	{
		public GroupRepository() : base(ConstsRepositories.R7StorageServerConnection)
        {
		}
		/// <summary>
		/// Always inserts a new row, even if item.Id is already set, then writes the identity from
		/// SCOPE_IDENTITY back onto item before returning it.
		/// </summary>
		public GroupEntity Save(GroupEntity item)
		{
            const string sql1 = @"INSERT INTO [dbo].[Groups]
           ([Name]
           ,[TypeId]
           ,[CustomerId]
           ,[ParentId])
     VALUES
           (@Name
           ,@TypeId
           ,@CustomerId
           ,@ParentId);
     SELECT CAST(SCOPE_IDENTITY() AS BIGINT);";
            using (var c = GetConnection())
            {
                // ExecuteScalar returns the new identity from the trailing SELECT; Dapper binds
                // only the parameters named in the SQL, so the extra Id field is not sent.
                item.Id = c.ExecuteScalar<long>(sql1, new { item.Name, item.Id, item.CustomerId, item.ParentId, item.TypeId });
            }
            return item;
        }
		public List<GroupEntity> Get(int customerId)
		{
            const string sql = @" SELECT [Id]
			      ,[Name]
			      ,[TypeId]
			      ,[CustomerId]
			      ,[ParentId]
			      ,[CreatedAt]
			  FROM [dbo].[Groups] with(nolock) where [customerId]={0}";
            using (var c = GetConnection())
            {
                // customerId is an int and is formatted straight into the {0} placeholder, so 42
                // gives where [customerId]=42.
                var q2 = c.Query<GroupEntity>(string.Format(sql, customerId), new { });
                return q2.ToList();
            }

        }
        /// <summary>
        /// Get list of groups by their Ids
        /// </summary>
        /// <param name="ids">List of Ids</param>
        public List<GroupEntity> Get(List<long> ids)
		{
			// An empty id list returns an empty list without opening a connection.
			if(!ids.FastAny()) return new List<GroupEntity>();
            // Ids are joined into the IN list, so [5, 9] gives in(5,9). Unknown ids are skipped,
            // and rows come back in whatever order the database returns them.
            var sql = @" SELECT [Id]
			      ,[Name]
			      ,[TypeId]
			      ,[CustomerId]
			      ,[ParentId]
			      ,[CreatedAt]
			  FROM [dbo].[Groups] with(nolock) where [Id] in(" + string.Join(",", ids) + ")"; 
            using (var c = GetConnection())
            {
                var q2 = c.Query<GroupEntity>(sql, new { });
                return q2.ToList();
            }
	        
        }
	}
}
