using System.Collections.Generic;
using System.Linq;
using Dapper;
using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Dal.Chats;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Chats
{
    /// <summary>
    /// Links between chat contacts and locations (table ChatContactLocations).
    /// </summary>
    public sealed class ChatLocationRepository : RepositoryBase, IChatLocationRepository
    {
        private const string Select = @"SELECT ""Id"",""LocationId"",""ContactId"" FROM public.""ChatContactLocations"" ";

        public ChatLocationRepository(IConnectionProvider connectionProvider)
            : base(connectionProvider, ConstsRepositories.R7StorageServerConnection)
        {
        }

        public List<ChatContactLocation> Get(long contactId)
        {
            using var connection = GetConnection();
            return connection.Query<ChatContactLocation>(Select + @"WHERE ""ContactId"" = :contactId", new { contactId }).ToList();
        }

        /// <summary>
        /// Stores the links that are not stored yet; every item gets the id of its row.
        /// </summary>
        public List<ChatContactLocation> Save(List<ChatContactLocation> items)
        {
            using var connection = GetConnection();
            foreach (var item in items)
            {
                item.Id = connection.ExecuteScalar<long>(@"INSERT INTO public.""ChatContactLocations"" (""LocationId"",""ContactId"") SELECT :LocationId, :ContactId
                    WHERE NOT EXISTS (SELECT 1 FROM public.""ChatContactLocations"" WHERE ""LocationId"" = :LocationId AND ""ContactId"" = :ContactId);
                    SELECT ""Id"" FROM public.""ChatContactLocations"" WHERE ""LocationId"" = :LocationId AND ""ContactId"" = :ContactId LIMIT 1", new { item.LocationId, item.ContactId });
            }
            return items;
        }

        /// <summary>
        /// All links to the given locations, i.e. the contacts that share them.
        /// </summary>
        public List<ChatContactLocation> GetLocationIds(List<long> ids)
        {
            using var connection = GetConnection();
            return connection.Query<ChatContactLocation>(Select + @"WHERE ""LocationId"" = ANY (:ids)", new { ids = ids.ToArray() }).ToList();
        }
    }
}
