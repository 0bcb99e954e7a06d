/*
 * Stores and reads mail server definitions (IMAP, SMTP and POP hosts, ports and connection types)
 * owned by a customer. Every read appends a WHERE clause to the shared column list in _select.
 * Save chooses between insert and update from the Id and writes back the Id the database returns.
 * Delete removes a server together with the mailboxes bound to it and their folders, messages and
 * attachments. GetByDomain picks a customer's server by matching a domain against the server's
 * comma-separated domain list.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Dal.Emails;
// ReSharper disable All

namespace TORTELIO.Storage.Server.Dal.Impl.Emails
{
    public sealed class EmailServerRepository : RepositoryBase, IEmailServerRepository
    {
        /// <summary>
        /// Shared column list read with NOLOCK. Callers append their own WHERE clause, so it ends
        /// without one.
        /// </summary>
        private static string _select =
            $"SELECT  [Id],[ImapServer],[ImapPort],[SmtpServer],[SmtpPort],[PopServer],[PopPort],[Timestamp] ,[CustomerId],[SmtpConnectionType],[PopConnectionType],[ImapConnectionType],[Json],[Name],[Domains] FROM [dbo].[EmailServers] with(nolock)";

        public EmailServerRepository()
            : base(ConstsRepositories.R7StorageServerConnection)
        {
        }

        /// <summary>
        ///     Gets the servers of a customer.
        /// </summary>
        /// <param name="customerId">The customer identifier.</param>
        /// <returns>List of EmailServer.</returns>
        public List<EmailServer> GetServer(int customerId)
        {
            var select = _select + " WHERE [CustomerId]=@CustomerId";
            using IDbConnection db = GetConnection();
            // Returns an empty list, not null, when the customer has no servers.
            return db.Query<EmailServer>(select, new { customerId }).ToList();
        }

        public EmailServer Get(long id)
        {
            var select = _select + " WHERE [Id]=@id";
            using IDbConnection db = GetConnection();
            // Returns null when no server has this id.
            return db.Query<EmailServer>(select, new { id }).FirstOrDefault();
        }

        public List<EmailServer> GetAll()
        {
            var select = _select ?? "";
            using IDbConnection db = GetConnection();
            // Returns every server of every customer, with no filter.
            return db.Query<EmailServer>(select).ToList();
        }

        public EmailServer Save(EmailServer server)
        {
            // After the insert, the trailing SELECT returns the identity value of the new row,
            // which ExecuteScalar reads back as the new server's Id.
            var insertScript = " INSERT INTO [dbo].[EmailServers] " +
                               "([ImapServer],[ImapPort] ,[SmtpServer],[SmtpPort],[PopServer],[PopPort],[CustomerId],[SmtpConnectionType]," +
                               "[PopConnectionType],[ImapConnectionType],[Json],[Name],[Domains]) " +
                               " SELECT @ImapServer ,@ImapPort  ,@SmtpServer ,@SmtpPort ,@PopServer ,@PopPort ,@CustomerId,@SmtpConnectionType," +
                               "@PopConnectionType,@ImapConnectionType,@Json,@Name,@Domains" +
                               " " +
                               " SELECT CAST(SCOPE_IDENTITY() AS BIGINT)";

            var updateScript = "UPDATE [dbo].[EmailServers]  SET [Json]=@Json," +
                               "[ImapServer]=@ImapServer,[ImapConnectionType]=@ImapConnectionType, [ImapPort]=@ImapPort," +
                               "[SmtpServer]=@SmtpServer,[SmtpPort]=@SmtpPort,[SmtpConnectionType]=@SmtpConnectionType," +
                               "[PopServer]=@PopServer,[PopPort]=@PopPort,[PopConnectionType]=@PopConnectionType, [Name]=@Name, [Domains]=@Domains " +
                               " WHERE [Id]=@Id; SELECT @Id ";

            using IDbConnection db = GetConnection();
            var insert = insertScript;
            // An Id above zero selects the update script; zero or a negative Id inserts a new row.
            if (server.Id > 0)
                insert = updateScript;

            // Both scripts return one bigint. After an insert, server.Id becomes the new identity;
            // after an update it stays the same. Timestamp is not written by either script.
            server.Id = db.ExecuteScalar<long>(insert,
                new
                {
                    server.Id,
                    server.SmtpServer,
                    server.SmtpConnectionType,
                    server.SmtpPort,
                    server.ImapServer,
                    server.ImapPort,
                    server.ImapConnectionType,
                    server.PopConnectionType,
                    server.PopPort,
                    server.PopServer,
                    server.Json,
                    server.CustomerId,
                    ServerId = server.Id,
                    server.Name,
                    server.Domains
                });
            return server;
        }

        public void Delete(long id)
        {
            // Rows are deleted from the innermost level outward: attachments, then messages, then
            // folders of every mailbox whose ServerId matches, then the server row, then the
            // mailboxes themselves.
            const string sql =
                "DELETE FROM  [dbo].[EmailAttachments] WHERE [MessageId] IN (SELECT [Id] FROM [dbo].[EmailMessages] WHERE [FolderId] IN (SELECT [Id] FROM [dbo].[EmailFolders] WHERE [UserEmailId] IN (SELECT [Id] FROM [dbo].[UserEmails] WHERE [ServerId]=@id))); DELETE FROM  [dbo].[EmailMessages] WHERE [FolderId] IN (SELECT [Id] FROM [dbo].[EmailFolders] WHERE [UserEmailId] IN (SELECT [Id] FROM [dbo].[UserEmails] WHERE [ServerId]=@id)); DELETE FROM  [dbo].[EmailFolders] WHERE [UserEmailId] IN (SELECT [Id] FROM [dbo].[UserEmails] WHERE [ServerId]=@id);" +
                "DELETE FROM [dbo].[EmailServers]  WHERE [Id]=@id;" +
                "DELETE FROM [dbo].[UserEmails] WHERE [ServerId]=@id;";
            using IDbConnection db = GetConnection();
            db.Query(sql, new { id });
        }

        public EmailServer GetByDomain(string domain, int customerId)
        {
            // A null or empty domain returns null without querying.
            if (string.IsNullOrEmpty(domain))
            {
                return null;
            }

            // Matches the domain against each entry of the comma-separated [Domains] value.
            var sql = _select + " WHERE CHARINDEX(',' + @domain + ',', ',' + REPLACE([Domains], ' ', '') + ',') > 0 AND [CustomerId]=@customerId";
            using IDbConnection db = GetConnection();
            // For example, a stored Domains value of "a.com, b.com" becomes ",a.com,b.com," after
            // spaces are stripped. Domain "b.com" is wrapped as ",b.com," and is found, while
            // "com" becomes ",com," and matches nothing. Only the first matching server is
            // returned.
            return db.Query<EmailServer>(sql, new { domain, customerId }).FirstOrDefault();
        }
    }
}
