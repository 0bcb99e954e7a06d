/*
 * Keeps one JSON settings row per user in the UserSettings table; Get reads it by UserId and Save
 * creates or overwrites it.
 */
using System.Linq;

using Dapper;

using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Dal.Settings;
using TORTELIO.Storage.Server.Dal.Settings.Entities;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Settings
{
    public sealed class UserSettingsRepository : RepositoryBase, IUserSettingsRepository
    {
        public UserSettingsRepository (IConnectionProvider connectionProvider) : base (connectionProvider,
            ConstsRepositories.R7StorageServerConnection)
        {
        }

        public UserSetting Get (long userId)
        {
            using var connection = GetConnection ();
            var sql =
                "SELECT \"Id\" ,\"UserId\" ,\"Json\" ,\"Timestamp\" FROM public.\"UserSettings\"  where \"UserId\"=:userId";
            // FirstOrDefault gives null when the user has no settings row.
            return connection.Query<UserSetting> (sql, new {userId}).FirstOrDefault ();
        }

        public UserSetting Save (UserSetting settings)
        {
            using var connection = GetConnection ();
            // The insert runs only when no row exists for the UserId, and the update always
            // follows. A first call creates the row, and later calls replace its Json.
            var sql =
                "INSERT INTO public.\"UserSettings\"(\"UserId\",\"Json\")  SELECT :UserId ,:Json WHERE NOT EXISTS(SELECT \"Id\" FROM public.\"UserSettings\"  WHERE \"UserId\"=:UserId);  UPDATE public.\"UserSettings\" SET \"Json\"=:Json WHERE \"UserId\"=:UserId; ";
            connection.Execute (sql, new {settings.Json, settings.UserId});
            // The returned object is the caller's own, without Id or Timestamp read back.
            return settings;
        }
    }
}
