/*
 * Reads a customer's news feeds and subscribes a user to feeds. CustomerNewsFeeds returns the
 * feeds ordered by Id, and Link inserts one user and feed row per added feed over a single shared
 * connection.
 */
using System.Collections.Generic;
using System.Linq;

using Dapper;

using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Dal.Settings;
using TORTELIO.Storage.Server.Dal.Settings.Entities;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Settings
{
    /// <summary>
    /// News feeds of a customer ("NewsFeeds") and the feeds a user follows ("NewsFeedUsers").
    /// </summary>
    public sealed class NewsFeedRepository : RepositoryBase, INewsFeedRepository
    {
        public NewsFeedRepository (IConnectionProvider connectionProvider) : base (connectionProvider,
            ConstsRepositories.R7StorageServerConnection)
        {
        }

        public List<NewsFeed> CustomerNewsFeeds (int customerId)
        {
            using var connection = GetConnection ();
            var sql =
                "SELECT \"Id\", \"CustomerId\", \"OwnerId\", \"Type\", \"Title\", \"Description\", \"ImageUrl\", \"ExternalId\", \"Timestamp\", \"HideOnTopicSelection\" FROM public.\"NewsFeeds\" WHERE \"CustomerId\"=:customerId ORDER BY \"Id\"";
            // Ordering by Id keeps the list in the same order between calls.
            return connection.Query<NewsFeed> (sql, new {customerId}).ToList ();
        }

        /// <summary>
        /// Each added feed is followed once, however often it is added.
        /// </summary>
        public void Link (long userId, List<NewsFeedChange> changes)
        {
            using var connection = GetConnection ();
            var sql =
                "INSERT INTO public.\"NewsFeedUsers\"(\"UserId\", \"NewsFeedId\") SELECT :userId, :id WHERE NOT EXISTS(SELECT 1 FROM public.\"NewsFeedUsers\" WHERE \"UserId\"=:userId AND \"NewsFeedId\"=:id)";
            // Only Add changes are acted on; changes of any other type are passed over here. Each
            // runs as its own statement, and an empty list opens a connection but writes nothing.
            foreach (var change in changes.Where (x => x.Type == ChangeType.Add))
                connection.Execute (sql, new {userId, id = change.Id});
        }
    }
}
