/*
 * Stores each user's push notification opt-outs for documents, calendar, reception and chat in the
 * UserPushSettings table, and each method uses its own connection. Get falls back to
 * UserPushSettings.Default when the user has no row. Update replaces the stored row by calling
 * Remove before it inserts.
 */
using System.Linq;
using Dapper;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Notifications;

namespace TORTELIO.Storage.Server.Dal.Impl.Chats
{
	public class UserPushSettingsRepository : RepositoryBase, IUserPushSettingsRepository
	{
		public UserPushSettingsRepository () : base (ConstsRepositories.R7StorageServerConnection)
		{
		}

		public UserPushSettings Get (long userId)
		{
			var sql = @"select DisablePushDocuments, DisablePushCalendar, DisablePushReception, DisablePushChat 
						FROM UserPushSettings where UserId = @userId";

			using (var c = GetConnection ()) {
				// Only the four flags are selected; if several rows exist the first is used, and
				// no row gives the default.
				return c.Query<UserPushSettings> (sql,
					new {
						userId = userId
					}
				).FirstOrDefault() ?? UserPushSettings.Default;
			}
		}

		public void Update (long userId, UserPushSettings pushSettings)
		{
			// Removing first means the insert replaces the user's rows rather than adding to them;
			// the delete and the insert run on separate connections.
			this.Remove (userId);
			var sql = @"insert UserPushSettings(UserId, DisablePushCalendar, DisablePushDocuments, DisablePushReception, DisablePushChat) 
						values(@UserId, @DisablePushCalendar, @DisablePushDocuments, @DisablePushReception, @DisablePushChat)";

			using (var c = GetConnection ()) {
				c.Execute (sql,
					new {
						UserId = userId,
						DisablePushCalendar = pushSettings.DisablePushCalendar,
						DisablePushDocuments = pushSettings.DisablePushDocuments,
						DisablePushReception = pushSettings.DisablePushReception,
						DisablePushChat = pushSettings.DisablePushChat
					}
				);
			}
		}

		public void Remove (long userId)
		{
			var sql = "delete from UserPushSettings where UserId = @userId";

			using (var c = GetConnection ()) {
				c.Execute (sql,
					new {
						userId = userId
					}
				);
			}
		}
	}
}
