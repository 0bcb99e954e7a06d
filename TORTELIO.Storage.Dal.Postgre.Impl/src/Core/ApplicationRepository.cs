/*
 * Looks up application records in the Postgres "Applications" table, by numeric id or by key,
 * opening a connection from the base class for each query. Lookups by id always go to the
 * database. Lookups by key are first checked against a cache held by this repository instance, and
 * only rows that were found get cached, so a missing key is queried again on every call.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using Dapper;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Dal.Core;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Core
{
    public class ApplicationRepository : RepositoryBase, IApplicationRepository
    {
        /// <summary>
        /// Cache of found applications, keyed by application key. Nothing in this class removes or
        /// refreshes an entry, so a row changed in the table after it was cached keeps its old
        /// values for this instance.
        /// </summary>
        private ConcurrentDictionary<string, Application> _dictionary = new ConcurrentDictionary<string, Application>();

        public ApplicationRepository(IConnectionProvider connectionProvider) : base(connectionProvider, ConstsRepositories.R7StorageServerConnection)
        {
        }
        
        /// <summary>
        /// Skips the cache and returns null when no row has this id.
        /// </summary>
        public Application Find(int id)
        {
            using (var db = GetConnection())
            {
                return db.QueryFirstOrDefault<Application>(
                    @"SELECT ""Id"", ""Key"", ""Name"" FROM public.""Applications"" WHERE ""Id"" = :id LIMIT 1",
                        new {id = id});
            }
        }

        public Application Find(string key)
        {
            Application result;

            if (_dictionary.TryGetValue(key, out result))
            {
                return result;
            }
            
            using (var db = GetConnection())
            {
                result = db.QueryFirstOrDefault<Application>(
                    @"SELECT ""Id"", ""Key"", ""Name"" FROM public.""Applications"" WHERE ""Key"" = :key LIMIT 1",
                        new {key = key});
                
                if (result != null)
                {
                    // TryAdd keeps whichever value was stored first if two threads miss the cache
                    // on the same key at once; each caller still returns the row it read itself.
                    _dictionary.TryAdd(key, result);
                }
                
                return result;
            }
        }
    }
}
