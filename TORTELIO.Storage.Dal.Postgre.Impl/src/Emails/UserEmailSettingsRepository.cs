/*
 * Keeps one JSON settings row per user in "UserEmailSettings". Save upserts the row and GetByUser
 * reads it back, each on its own connection.
 */
using Dapper;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Emails
{
	public sealed class UserEmailSettingsRepository : RepositoryBase, TORTELIO.Storage.Server.Dal.Emails.IUserEmailSettingsRepository
	{
		public UserEmailSettingsRepository(IConnectionProvider connectionProvider) : base(connectionProvider, TORTELIO.Storage.Server.Dal.ConstsRepositories.R7StorageServerConnection)
		{

		}

		/// <summary>
		/// Save user email settings
		/// </summary>
		/// <param name="item">User email settings</param>
		/// <returns>Stored Object</returns>
		public TORTELIO.Storage.Server.Dal.Emails.UserEmailSettings Save(TORTELIO.Storage.Server.Dal.Emails.UserEmailSettings item)
		{
			// Three statements run in order: an insert only when the user has no row yet, an
			// update of Json that also touches a just-inserted row, and a select of the row's Id.
			// ExecuteScalar returns that final Id, and Dapper binds :Json and :UserId from the
			// item's properties.
			var sql = @" INSERT INTO public.""UserEmailSettings""  (""Json"" ,""UserId"") SELECT :Json,:UserId WHERE NOT EXISTS(SELECT ""Id"" FROM public.""UserEmailSettings"" AS c  WHERE c.""UserId""=:UserId); UPDATE public.""UserEmailSettings""  SET ""Json""=:Json    WHERE ""UserId""=:UserId;  SELECT ""Id"" FROM public.""UserEmailSettings"" AS c   WHERE c.""UserId""=:UserId;";

			using (var cnn = GetConnection())
			{
				// The Id is overwritten whether the row was created now or already existed.
				item.Id = cnn.ExecuteScalar<long>(sql, item);
			}

			return item;
		}



		/// <summary>
		/// User email settings based on user ID
		/// </summary>
		/// <param name="userId">User ID</param>
		/// <returns>Stored user email settings</returns>
		public TORTELIO.Storage.Server.Dal.Emails.UserEmailSettings GetByUser(long userId)
		{
			using (var cnn = GetConnection())
			{
				// LIMIT 1 keeps QuerySingleOrDefault from seeing more than one row; null is
				// returned when the user has no settings.
				return cnn.QuerySingleOrDefault<TORTELIO.Storage.Server.Dal.Emails.UserEmailSettings>(@"SELECT ""Id"",""Json"" ,""UserId"" FROM public.""UserEmailSettings"" WHERE ""UserId""=:userId LIMIT 1",
					new { userId }, commandType: System.Data.CommandType.Text);
			}
		}
	}
}
