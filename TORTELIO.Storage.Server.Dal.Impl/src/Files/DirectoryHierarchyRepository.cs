/*
 * Stores and queries a flat directory-to-parent table in which each row pairs one DirectoryId with
 * one ParentId, so a directory may have many rows. Add replaces a directory's whole parent set in
 * one batch and Remove clears it. GetParents and GetChildren read the table in either direction,
 * and UpdateParents points every row of the given directories at a single parent. Each method
 * opens its own connection from GetConnection and disposes it before returning, so calls share no
 * state beyond the database.
 */
using System.Collections.Generic;
using Dapper;
using System.Linq;
using TORTELIO.Storage.Server.Dal.Files;
using TORTELIO.Storage.Server.Contracts.Helpers;

namespace TORTELIO.Storage.Server.Dal.Impl.Files
{
	public sealed class DirectoryHierarchyRepository : RepositoryBase, IDirectoryHierarchyRepository
	{
        public DirectoryHierarchyRepository() : base (ConstsRepositories.R7StorageServerConnection)
        {

        }

        /// <summary>
        /// Add new directory with parents
        /// </summary>
        /// <param name="id">directory Id</param>
        /// <param name="parentIds">List of all parants ids</param>
        public void Add(long id, List<long> parentIds)
        {
            // DELETE runs before INSERT in the same batch, so calling Add again for a directory
            // replaces its parents instead of duplicating them. An empty parentIds leaves the
            // directory with no rows.
            const string sql = @"DELETE FROM [dbo].[DirectoryHierarchies] WHERE [DirectoryId]=@DirectoryId;
                INSERT INTO [dbo].[DirectoryHierarchies]
						   ([DirectoryId]
						   ,[ParentId]
						   )
					 SELECT
						   @DirectoryId
						   ,Id 
                       FROM @Ids";

            using (var c = GetConnection())
            {
                // parentIds becomes a table-valued parameter of type [dbo].[BigintIdsTable] with
                // one Id column, which the INSERT...SELECT reads. A null list throws from Select.
                c.Execute(sql, new { DirectoryId = id, Ids = parentIds.Select(x => new { Id = x }).ToDataTable().AsTableValuedParameter("[dbo].[BigintIdsTable]")});
            }
        }
    
        /// <summary>
        /// Remuve all parents from directory.
        /// </summary>
        /// <param name="id">Directory identifier.</param>
        public void Remove(long id)
        {
            const string sql = @"DELETE FROM [dbo].[DirectoryHierarchies] WHERE [DirectoryId]=@DirectoryId;";
            using (var c = GetConnection())
            {
                c.Execute(sql, new {DirectoryId=id });
            }
        }
    
        /// <summary>
        /// Get all directory that have this parent
        /// </summary>
        /// <param name="id">Parent id.</param>
        public List<long> GetChildren(long id)
        {
            const string sql = @"SELECT [DirectoryId]  FROM [dbo].[DirectoryHierarchies] with(nolock) WHERE [ParentId]=@DirectoryId;";
            using (var c = GetConnection())
            {
                return c.Query<long>(sql, new { DirectoryId = id }).ToList();
            }
        }

        public List<long> GetChildren(List<long> ids)
		{
            if(!ids.FastAny()) return new List<long>(0);
            // The long ids are joined into the IN list, so [3, 7] gives IN (3,7). There is no
            // DISTINCT, so a directory under two listed parents comes back twice.
            var sql = @"SELECT [DirectoryId]  FROM [dbo].[DirectoryHierarchies] with(nolock) WHERE [ParentId] IN (" + string.Join(",",ids) + ");";
			using(var c = GetConnection())
			{
				return c.Query<long>(sql, new { }).ToList();
			}
        }

        /// <summary>
        /// Get list of ids of all parents
        /// </summary>
        /// <param name="id">Directory identifier.</param>
        public List<long> GetParents(long id)
        {
            const string sql = @"SELECT [ParentId] FROM [dbo].[DirectoryHierarchies] with(nolock) WHERE [DirectoryId]=@DirectoryId;";
            using (var c = GetConnection())
            {
                return c.Query<long>(sql, new { DirectoryId = id }).ToList();
            }
        }

        public List<long> GetParents(List<long> ids)
        {
            if(!ids.FastAny()) return new List<long>(0);
            // DISTINCT collapses a parent shared by several listed directories into a single
            // entry.
            var sql = @"SELECT Distinct [ParentId] FROM [dbo].[DirectoryHierarchies] with(nolock) WHERE [DirectoryId] IN (" + string.Join(",", ids) + ");";
            using (var c = GetConnection())
            {
                return c.Query<long>(sql, new { }).ToList();
            }
        }

        public void UpdateParents(List<long> ids, long parentId)
        {
            if (!ids.FastAny()) return;
            // Every row of each listed directory gets the same ParentId, so a directory with three
            // parent rows ends up with three rows naming parentId.
            var sql = @"UPDATE [dbo].[DirectoryHierarchies] SET [ParentId] = @parentId WHERE [DirectoryId] IN (" + string.Join(",", ids) + ");";
            using (var c = GetConnection())
            {
                c.Query(sql, new {parentId}).ToList();
            }
        }
    }
}
