/*
 * Looks up applications in the Applications table by numeric id or by key through Dapper, using a
 * connection from RepositoryBase. Lookups by key go through a per-instance concurrent dictionary
 * first, so a key that was found once is answered from memory after that. Lookups by id always
 * query the database and never touch or fill that cache.
 */
using System.Collections.Concurrent;
using System.Data;
using Dapper;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Core;

// ReSharper disable MergeConditionalExpression

namespace TORTELIO.Storage.Server.Dal.Impl.Core
{
    public sealed class ApplicationRepository : RepositoryBase, IApplicationRepository
    {
        /// <summary>
        /// Cache keyed by the application key. It only ever gains entries and is never cleared or
        /// refreshed, so a row changed in the database after being cached stays stale for the life
        /// of this instance.
        /// </summary>
        private ConcurrentDictionary<string, Application> _dictionary = new ConcurrentDictionary<string, Application>();

        public ApplicationRepository()
            : base(ConstsRepositories.R7StorageServerConnection)
        {
        }

        /// <summary>
        /// Returns null when no row has this id.
        /// </summary>
        public Application Find(int id)
        {
            using IDbConnection db = GetConnection();
            return db.QueryFirstOrDefault<Application>(
                "SELECT [Id], [Key], [Name] FROM [dbo].[Applications] WHERE [Id] = @id",
                new {id}, commandType: CommandType.Text);
        }

        public Application Find(string key)
        {
            // A cache hit returns the stored instance itself, so every caller shares the same
            // object for a given key.
            if (_dictionary.TryGetValue(key, out var data))
            {
                return data;
            }
            using IDbConnection db = GetConnection();
              data = db.QueryFirstOrDefault<Application>(
                "SELECT [Id], [Key], [Name] FROM [dbo].[Applications] WHERE [Key] = @key",
                new {key}, commandType: CommandType.Text);
            // Misses are not cached, so an unknown key queries the database on every call.
            if (data!=null)
            {
                 // TryAdd keeps whichever value landed first if two threads load the same key at
                 // once. The losing thread still returns its own freshly loaded object.
                 _dictionary.TryAdd(key, data);
            }

            return data;
        }
    }
}
