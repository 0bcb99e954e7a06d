/*
 * Stores and reads user mailboxes, each holding an address, a password and the mail server to use.
 * A mailbox either points to a shared server row through ServerId or carries its own server
 * settings in its own columns. Reads load the raw rows as UserEmailData and pass each one through
 * MapUserEmail. That method rebuilds the EmailServer, either by asking the injected server
 * repository or from the row's own columns. Save writes the server settings back into the mailbox
 * row and returns the item with its stored Id.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Dal.Emails;
using Dapper;

// ReSharper disable PossibleMultipleEnumeration
#pragma warning disable 1591

namespace TORTELIO.Storage.Server.Dal.Impl.Emails
{
    public sealed class UserEmailRepository : RepositoryBase, IUserEmailRepository
    {
        /// <summary>
        /// Shared column list read with NOLOCK, including the per-mailbox server columns used when
        /// no ServerId is set.
        /// </summary>
        private static string _select =
            "SELECT [Id],[Email],[Password],[UserId],[Timestamp],[ImapServer],[ImapConnectionType],[ImapPort],[SmtpServer],[SmtpPort],[SmtpConnectionType],[PopServer],[PopPort],[PopConnectionType],[ServerId]" +
            " FROM [dbo].[UserEmails]  with(nolock)";

        /// <summary>
        /// Resolves ServerId to a full server during mapping. Each mapped row with a positive
        /// ServerId costs one extra query.
        /// </summary>
        private readonly IEmailServerRepository _serverService;

        /// <summary>
        /// Get all entries
        /// </summary>
        /// <returns>List of UserEmail</returns>
        public List<UserEmail> GetAll()
        {
            var select = _select ?? "";
            using IDbConnection db = GetConnection();
            // Lists every mailbox of every user.
            return db.Query<UserEmailData>(select).Select(MapUserEmail).ToList();
        }

        public UserEmailRepository(IEmailServerRepository serverService) : base(ConstsRepositories.R7StorageServerConnection)
        {
            _serverService = serverService;
        }

        /// <summary>
        ///     Gets the by user identifier.
        /// </summary>
        /// <param name="userId">The user identifier.</param>
        /// <returns>List of UserEmail.</returns>
        public List<UserEmail> GetByUserId(long userId, ISessionContext sessionContext = null)
        {
            var select = _select + " WHERE [UserId]=@userId";
            using IDbConnection db = GetConnection();
            return db.Query<UserEmailData>(select, new {userId}).Select(MapUserEmail).ToList();
        }

        /// <summary>
        /// Builds the public UserEmail from a raw row. EmailServer is left null when the row has
        /// neither a positive ServerId nor an IMAP host.
        /// </summary>
        private UserEmail MapUserEmail(UserEmailData x)
        {
            var r = new UserEmail
            {
                Email = x.Email,
                Password = x.Password,
                Id = x.Id,
                UserId = x.UserId
            };
            // A linked server takes precedence. The row's own server columns are read only when
            // ServerId is null or not positive.
            if (x.ServerId != null && x.ServerId > 0)
            {
                r.EmailServer = _serverService.Get(x.ServerId.Value);
            }
            else  if (!string.IsNullOrEmpty(x.ImapServer))
            {
                // The inline server gets CustomerId 0 and its Id is left unset, so a later Save
                // stores it as inline settings again.
                r.EmailServer = new EmailServer()
                {
                    CustomerId = 0,
                    ImapPort = x.ImapPort,
                    ImapServer = x.ImapServer,
                    PopPort = x.PopPort,
                    PopServer = x.PopServer,
                    SmtpPort = x.SmtpPort,
                    SmtpServer = x.SmtpServer,
                    SmtpConnectionType = x.SmtpConnectionType,
                    PopConnectionType = x.PopConnectionType,
                    ImapConnectionType = x.ImapConnectionType
                };
             }
            return r;
        }

        public UserEmail Save(UserEmail item)
        {
            // The insert runs only when no row has this Id or this Email. The trailing SELECT then
            // returns the Id of the row with this Email. For example, saving a new item whose
            // address is already stored returns the existing row's Id and leaves that row
            // unchanged.
            var insertScript =
                " INSERT INTO [dbo].[UserEmails] " +
                " ([Email] ,[Password],[UserId],[ImapServer],[ImapConnectionType],[ImapPort],[SmtpServer],[SmtpPort],[SmtpConnectionType],[PopServer],[PopPort],[PopConnectionType],[ServerId])" +
                " SELECT @Email,@Password,@UserId,@ImapServer,@ImapConnectionType,@ImapPort,@SmtpServer,@SmtpPort,@SmtpConnectionType,@PopServer,@PopPort,@PopConnectionType,@ServerId " +
                "WHERE NOT EXISTS(SELECT [Id] FROM [dbo].[UserEmails] AS c  " +
                "WHERE c.[Id]=@Id OR [Email]=@Email); " +
                "SELECT [Id] FROM [dbo].[UserEmails] AS c  " +
                " WHERE c.[Email]=@Email";

            var updateScript = "UPDATE [dbo].[UserEmails]  SET [Email]=@Email ,[Password]=@Password,[UserId]=@UserId," +
                                "[ImapServer]=@ImapServer,[ImapConnectionType]=@ImapConnectionType, [ImapPort]=@ImapPort," +
                                "[SmtpServer]=@SmtpServer,[SmtpPort]=@SmtpPort,[SmtpConnectionType]=@SmtpConnectionType," +
                                "[PopServer]=@PopServer,[PopPort]=@PopPort,[PopConnectionType]=@PopConnectionType,[ServerId]=@ServerId " +
                                " WHERE [Id]=@Id; SELECT @Id ";

            using IDbConnection db = GetConnection();
            var insert = insertScript;
            // An Id above zero updates the row by Id; the update script returns @Id.
            if (item.Id > 0)
                insert = updateScript;
            var server = item.EmailServer;
            // With no server, the server host names are passed as null and ports and connection
            // types as 0.
            object parameters = new
            {
                item.Email, item.Id, item.Password, item.UserId, ServerId = server?.Id,
                server?.SmtpServer, server?.ImapServer,
                SmtpConnectionType = server?.SmtpConnectionType ?? 0, ImapConnectionType = server?.ImapConnectionType ?? 0,
                PopConnectionType = server?.PopConnectionType ?? 0,
                SmtpPort = server?.SmtpPort ?? 0, ImapPort = server?.ImapPort ?? 0, PopPort = server?.PopPort ?? 0,
                server?.PopServer
            };
            // For an inline server (Id 0), ServerId is stored as 0, which MapUserEmail later reads
            // as no linked server, so it falls back to the row's columns.
            if (server != null && server.Id == 0)
            {
                parameters = new
                {
                    item.Email, item.Id, item.Password, item.UserId, ServerId = server.Id,
                    server.SmtpServer,server.SmtpConnectionType,server.SmtpPort, server.ImapServer, server.ImapPort,
                    server.ImapConnectionType, server.PopConnectionType, server.PopPort, server.PopServer
                };
            }
            // ExecuteScalar reads the first column of the first row returned, which becomes the
            // item's Id.
            item.Id = db.ExecuteScalar<long>(insert, parameters);
            return item;
        }

        /// <summary>
        /// Id and UserId of the mailboxes whose user is active (Status 1).
        /// </summary>
        public List<UserEmail> GetShortActiveEmails()
        {
            using IDbConnection db = GetConnection();
            // Maps straight to UserEmail rather than through MapUserEmail, so only Id and UserId
            // are filled.
            return db.Query<UserEmail>("SELECT em.[Id], em.[UserId] FROM [dbo].[UserEmails] em INNER JOIN [dbo].[Users] u ON u.[Id] = em.[UserId] AND u.[Status] = 1").ToList();
        }

        public void Delete(long id)
        {
            const string sql = "DELETE FROM [dbo].[UserEmails] WHERE Id = @id";
            using IDbConnection db = GetConnection();
            // Deletes only the mailbox row; its folders and messages are not touched here.
            db.Query(sql, new {id});
        }

        public UserEmail GetById(long id)
        {
            var sql = _select + " WHERE [Id]=@id";
            using IDbConnection db = GetConnection();
            // Returns null when no mailbox has this id.
            return db.Query<UserEmailData>(sql, new {id}).Select(MapUserEmail).FirstOrDefault();
        }

        public UserEmail GetByEmail(string email, long userId)
        {
            var sql = _select + " WHERE [Email]=@email  AND [UserId]=@userId";
            using IDbConnection db = GetConnection();
            // Both the address and the owning user must match; null if none does.
            return db.Query<UserEmailData>(sql, new {email, userId}).Select(MapUserEmail).FirstOrDefault();
        }
    }
}
