/*
 * Reads and inserts rows of the Postgres "Groups" table through Dapper, opening and disposing a
 * connection from the base class on each call. Save writes the generated key back onto the entity;
 * the two Get overloads filter by customer or by a list of ids.
 */
using Dapper;
using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Dal.Groups;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Dal.Users;
using System.Collections.Generic;
using System.Data;
using System.Linq;


namespace TORTELIO.Storage.Dal.Postgre.Impl.Groups
{
    public sealed class GroupRepository : RepositoryBase, IGroupRepository
    {
        /// <summary>
        /// Column list used by Get(int); Get(List&lt;long&gt;) repeats it inline, so a column
        /// change must be made in both places.
        /// </summary>
        const string Select = "SELECT \"Id\" ,\"Name\" ,\"TypeId\" ,\"CustomerId\" ,\"ParentId\",\"CreatedAt\"  FROM public.\"Groups\"";
        public GroupRepository(IConnectionProvider connectionProvider) : base(connectionProvider, ConstsRepositories.R7StorageServerConnection)
        {

        }

        /// <summary>
        /// RETURNING "Id" makes ExecuteScalar give the database-generated key, which overwrites
        /// item.Id; the same instance is returned, with CreatedAt left as it was passed.
        /// </summary>
        public GroupEntity Save(GroupEntity item)
        {
            using (IDbConnection db = GetConnection())
                item.Id = db.ExecuteScalar<long>("INSERT INTO public.\"Groups\" (\"Name\" ,\"TypeId\" ,\"CustomerId\" ,\"ParentId\") " +
                    " VALUES (:Name ,:TypeId ,:CustomerId ,:ParentId) RETURNING \"Id\"",
                        new { Name = item.Name, id = item.Id, CustomerId = item.CustomerId, ParentId = item.ParentId, TypeId = item.TypeId });
            return item;
        }
        public List<GroupEntity> Get(int customerId)
        {
            string sql = $"{Select} where \"CustomerId\"=:customerId";
            using IDbConnection db = GetConnection();
            return db.Query<GroupEntity>(sql, new { customerId }, buffered: true).ToList();
        }

        public List<GroupEntity> Get(List<long> ids)
        {
            // An empty list returns an empty result without opening a connection.
            if (!ids.FastAny()) return new List<GroupEntity>();
            string sql = "SELECT \"Id\" ,\"Name\" ,\"TypeId\" ,\"CustomerId\" ,\"ParentId\",\"CreatedAt\"  FROM public.\"Groups\" where \"Id\" = ANY(:ids)";
            using IDbConnection db = GetConnection();
            // The ids are passed as an array so that Npgsql binds them as one Postgres array for =
            // ANY.
            return db.Query<GroupEntity>(sql, new { ids = ids.ToArray() }, buffered: true).ToList();
        }
    }
}
