/*
 * Stores directory-to-parent links in the DirectoryHierarchies table through Dapper, one row per
 * pair of DirectoryId and ParentId, so a directory with several parents has several rows. Add
 * replaces a directory's whole parent set, Remove clears it, and GetChildren and GetParents read
 * the table in either direction, for one id or for a batch matched with ANY over an array.
 * UpdateParents moves many directories under one parent in a single statement. Each method opens
 * its own connection from GetConnection and disposes it when done.
 */
using System.Collections.Generic;
using Dapper;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Dal.Files;
using System.Linq;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Files
{
    public sealed class DirectoryHierarchyRepository : RepositoryBase, IDirectoryHierarchyRepository
    {
        public DirectoryHierarchyRepository(IConnectionProvider connectionProvider) : base(connectionProvider,
            ConstsRepositories.R7StorageServerConnection)
        {
        }

        public void Add(long id, List<long> parentIds)
        {
            using (var connection = GetConnection())
            {
                // Deleting first makes Add a replace: calling it twice with the same list leaves
                // no duplicate rows, and an empty parentIds leaves the directory with no rows, as
                // Remove does.
                connection.Execute(@"DELETE FROM public.""DirectoryHierarchies"" WHERE ""DirectoryId""=:DirectoryId;", new { DirectoryId = id });


                // Each parent costs one INSERT round trip, so three parents mean one delete plus
                // three inserts.
                foreach (var parentId in parentIds)
                {
                    connection.Execute(@"INSERT INTO public.""DirectoryHierarchies"" (""DirectoryId"" ,""ParentId"" )   SELECT :DirectoryId,:ParentId;",
                        new { DirectoryId = id, ParentId = parentId });
                }
            }
        }

        public void Remove(long id)
        {
            var parameters = new
            {
                DirectoryId = id
            };
            using (var connection = GetConnection())
            {
                connection.Execute(@"DELETE FROM public.""DirectoryHierarchies"" WHERE ""DirectoryId""=:DirectoryId;", parameters);
            }
        }

        public List<long> GetChildren(long id)
        {
            var parameters = new
            {
                DirectoryId = id
            };
            using (var connection = GetConnection())
            {
                return connection.Query<long>(@"SELECT ""DirectoryId""  FROM public.""DirectoryHierarchies""  WHERE ""ParentId""=:DirectoryId;", parameters).ToList();
            }
        }

        public List<long> GetChildren(List<long> ids)
        {
            // Unlike GetParents there is no empty guard here; an empty list still runs the query,
            // and ANY over an empty array matches nothing, so the result is empty.
            string sql = @"SELECT ""DirectoryId""  FROM public.""DirectoryHierarchies""  WHERE ""ParentId"" = ANY(:ids);";
            using (var connection = GetConnection())
            {
                // There is no DISTINCT, so a child listed under several of the given parents
                // repeats: if 7 sits under both 1 and 2, passing [1, 2] returns 7 twice.
                return connection.Query<long>(sql, new { ids = ids.ToArray() }).ToList();
            }
        }

        public List<long> GetParents(long id)
        {
            var parameters = new
            {
                DirectoryId = id
            };
            using (var connection = GetConnection())
            {
                return connection.Query<long>(@"SELECT ""ParentId"" FROM public.""DirectoryHierarchies""  WHERE ""DirectoryId""=:DirectoryId;", parameters).ToList();
            }
        }

        public List<long> GetParents(List<long> ids)
        {
            // When FastAny reports no ids, this returns an empty list without opening a
            // connection.
            if (!ids.FastAny())
                return new List<long>(0);

            // DISTINCT collapses shared parents: siblings 5 and 6 that are both under 2 yield [2]
            // once.
            string sql = @"SELECT Distinct ""ParentId"" FROM public.""DirectoryHierarchies""  WHERE ""DirectoryId"" = ANY(:ids);";
            using (var connection = GetConnection())
            {
                return connection.Query<long>(sql, new { ids = ids.ToArray() }).ToList();
            }
        }

        public void UpdateParents(List<long> ids, long parentId)
        {
            if (!ids.FastAny())
                return;
            // Every row of each listed directory gets the new ParentId, so a directory with two
            // parent rows ends up with two rows both pointing at parentId, and a directory with no
            // rows gains none.
            string sql = @"UPDATE public.""DirectoryHierarchies"" SET ""ParentId"" = @parentId WHERE ""DirectoryId"" = ANY(@ids);";
            using (var connection = GetConnection())
            {
                connection.Execute(sql, new { parentId, ids = ids.ToArray() });
            }
        }
    }
}
