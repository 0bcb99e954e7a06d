/*
 * Keeps per-user push notification switches for documents, calendar, reception and chat in the
 * UserPushSettings table. Get returns the stored row, or UserPushSettings.Default when there is
 * none. Update replaces the settings by deleting the user's rows and inserting one new row. Remove
 * deletes them, after which Get falls back to the defaults.
 */
using System.Data;
using System.Linq;
using Dapper;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Dal.Notifications;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Chats
{
    public class UserPushSettingsRepository : RepositoryBase, IUserPushSettingsRepository
    {
        public UserPushSettingsRepository(IConnectionProvider connectionProvider) : base(connectionProvider,
            ConstsRepositories.R7StorageServerConnection)
        {
        }

        /// <summary>
        /// Only the four flags are selected. If several rows exist, FirstOrDefault takes the first
        /// one returned.
        /// </summary>
        public UserPushSettings Get(long userId)
        {
            var sql =
                "SELECT \"DisablePushDocuments\", \"DisablePushCalendar\", \"DisablePushReception\",\"DisablePushChat\" FROM public.\"UserPushSettings\" where \"UserId\" = :userId";
            using (var connection = GetConnection())
            {
                return connection.Query<UserPushSettings>(sql, new {userId}, commandType: CommandType.Text)
                    .FirstOrDefault() ?? UserPushSettings.Default;
            }
        }

        /// <summary>
        /// Remove runs first on its own connection and the insert runs on a second one. Because
        /// Remove clears every row for the user, repeated updates leave a single row rather than
        /// piling up.
        /// </summary>
        public void Update(long userId, UserPushSettings pushSettings)
        {
            Remove(userId);
            var sql =
                "INSERT INTO \"UserPushSettings\"(\"UserId\", \"DisablePushCalendar\", \"DisablePushDocuments\", \"DisablePushReception\", \"DisablePushChat\") values(:UserId, :DisablePushCalendar, :DisablePushDocuments, :DisablePushReception,:DisablePushChat)";
            using (var connection = GetConnection())
            {
                connection.Execute(sql,
                    new
                    {
                        UserId = userId, pushSettings.DisablePushCalendar, pushSettings.DisablePushDocuments,
                        pushSettings.DisablePushReception, pushSettings.DisablePushChat
                    },
                    commandType: CommandType.Text);
            }
        }

        /// <summary>
        /// Deletes all rows for the user. A user with no row affects zero rows, which is not an
        /// error in SQL.
        /// </summary>
        public void Remove(long userId)
        {
            var sql = "delete from public.\"UserPushSettings\" where \"UserId\" = :userId";
            using (var connection = GetConnection())
            {
                connection.Execute(sql,
                    new
                    {
                        userId = userId
                    },
                    commandType: CommandType.Text);
            }
        }
    }
}
