/*
 * Keeps one JSON settings blob per user in UserEmailSettings. Save either inserts the blob or
 * updates it, and writes the returned row Id back onto the item. GetByUser reads it back by user.
 */
using System.Data;
using System.Linq;
using Dapper;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Dal.Emails;

namespace TORTELIO.Storage.Server.Dal.Impl.Emails
{
    public sealed class UserEmailSettingsRepository : RepositoryBase, IUserEmailSettingsRepository
    {
        public UserEmailSettingsRepository() : base(ConstsRepositories.R7StorageServerConnection)
        {
        }

        public UserEmailSettings Save(UserEmailSettings item)
        {
            // The insert is skipped when the user already has a settings row. In that case the
            // existing row's Id is returned and its Json is not changed.
            var insertScript =
                " INSERT INTO [dbo].[UserEmailSettings] " +
                " ([Json],[UserId])" +
                " SELECT @Json,@UserId " +
                "WHERE NOT EXISTS(SELECT [Id] FROM [dbo].[UserEmailSettings] AS c  " +
                "WHERE c.[UserId]=@UserId); " +
                "SELECT [Id] FROM [dbo].[UserEmailSettings] AS c  " +
                " WHERE c.[UserId]=@UserId";

            // The update requires both Id and UserId to match, so a row belonging to another user
            // is left alone. @Id is returned even if nothing was updated.
            var updateScript = "UPDATE [dbo].[UserEmailSettings]  SET [Json]=@Json  " +
                                 " WHERE [Id]=@Id AND [UserId]=@UserId; SELECT @Id ";

            using IDbConnection db = GetConnection();
            var insert = insertScript;
            if (item.Id > 0)
                insert = updateScript;

            item.Id = db.ExecuteScalar<long>(insert, new {item.Id, item.UserId, item.Json});
            return item;
        }

        public UserEmailSettings GetByUser(long userId)
        {
            var select = "SELECT [Id],[Json], [UserId] FROM [dbo].[UserEmailSettings] WHERE [UserId]=@userId";
            using IDbConnection db = GetConnection();
            // Returns null when the user has no settings row.
            return db.Query<UserEmailSettings>(select, new {userId}).FirstOrDefault();
        }
    }
}
