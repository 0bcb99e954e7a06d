/*
 * Stores and queries mail server configurations in "EmailServers": IMAP, SMTP and POP hosts,
 * ports, connection and login types, plus Json, Name and a comma-separated Domains list, each row
 * owned by a CustomerId. Every method opens its own connection from the base class. Save picks an
 * insert or an update from the server's Id and writes a generated Id back into the passed object.
 * Delete removes a server together with the user mailboxes pointing at it and their folders,
 * messages and attachments. GetByDomain finds a customer's server from a mail domain.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Dal.Emails;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Emails
{
    /// <summary>	
    /// Provides services for managing the email servers
    /// </summary>
    public sealed class EmailServerRepository : RepositoryBase, IEmailServerRepository
    {
        /// <summary>
        /// Column list used by GetAll. GetServer, Get and GetByDomain repeat the same list inline,
        /// so adding a column means editing those strings too.
        /// </summary>
        private const string Select = @"SELECT ""Id"" ,""ImapLoginType"",""SmtpLoginType"",""ImapServer"" ,""ImapPort""  ,""SmtpServer"" ,""SmtpPort"" ,""PopServer"" ,""PopPort"" ,""Timestamp""  ,""CustomerId"",""SmtpConnectionType"",""PopConnectionType"",""ImapConnectionType"",""Json"",""Name"",""Domains"" FROM public.""EmailServers""";

        #region Servers

        public EmailServerRepository(IConnectionProvider connectionProvider) : base(connectionProvider, ConstsRepositories.R7StorageServerConnection)
        {
        }

        /// <summary>
        /// Get mail servers by customer ID
        /// </summary>
        /// <param name="customerId">Customer ID</param>
        /// <returns>List of mail servers that match the Customer ID.</returns>
        public List<EmailServer> GetServer(int customerId)
        {
            using var db = GetConnection();
            // Returns an empty list when the customer has no servers.
            return db.Query<EmailServer>(@"SELECT ""Id"" ,""ImapLoginType"",""SmtpLoginType"",""ImapServer"" ,""ImapPort""  ,""SmtpServer"" ,""SmtpPort"" ,""PopServer"" ,""PopPort"" ,""Timestamp""  ,""CustomerId"",""SmtpConnectionType"",""PopConnectionType"",""ImapConnectionType"",""Json"",""Name"",""Domains"" FROM public.""EmailServers"" WHERE ""CustomerId""=:customerId",
                    new { customerId = customerId }, commandType: CommandType.Text).ToList();
        }

        /// <summary>
        /// Get mail servers by ID
        /// </summary>
        /// <param name="id">Mail server ID</param>
        public EmailServer Get(long id)
        {
            using var db = GetConnection();
            // Returns null when no server has this id.
            return db.QueryFirstOrDefault<EmailServer>(@"SELECT ""Id"" ,""ImapLoginType"",""SmtpLoginType"",""ImapServer"" ,""ImapPort""  ,""SmtpServer"" ,""SmtpPort"" ,""PopServer"" ,""PopPort"" ,""Timestamp""  ,""CustomerId"",""SmtpConnectionType"",""PopConnectionType"",""ImapConnectionType"",""Json"",""Name"",""Domains"" FROM public.""EmailServers"" WHERE ""Id""=:id LIMIT 1",
                    new { id = id }, commandType: CommandType.Text);
        }

        /// <summary>
        /// Get on all mail servers
        /// </summary>
        /// <returns>All mail servers</returns>
        public List<EmailServer> GetAll()
        {
            var sql = Select;
            using var db = GetConnection();
            // There is no WHERE clause, so servers of every customer are returned.
            return db.Query<EmailServer>(sql, buffered: true, commandType: CommandType.Text).ToList();
        }

        /// <summary>
        /// Save mail server
        /// </summary>
        /// <param name="server">Mail server that will be saved</param>
        /// <returns>Returns stored object</returns>
        public EmailServer Save(EmailServer server)
        {
            using (var cnn = GetConnection())
            {
                // The insert takes its values from a SELECT, and RETURNING "Id" makes
                // ExecuteScalar yield the newly generated key.
                var sql = @" INSERT INTO public.""EmailServers""  (""ImapServer"" ,""ImapPort""  ,""SmtpServer"" ,""SmtpPort"" ,""PopServer"" ,""PopPort""   ,""CustomerId"",""SmtpConnectionType"",""PopConnectionType"",""ImapConnectionType"",""Json"",""Name"",""Domains"",""ImapLoginType"",""SmtpLoginType"") SELECT :ImapServer ,:ImapPort  ,:SmtpServer ,:SmtpPort ,:PopServer ,:PopPort  ,:CustomerId,:SmtpConnectionType,:PopConnectionType,:ImapConnectionType,:Json,:Name,:Domains,:ImapLoginType,:SmtpLoginType RETURNING ""Id""";

                // A positive Id is treated as an existing row. The update does not change
                // CustomerId or Timestamp.
                if (server.Id > 0)
                {
                    // ExecuteScalar reads the value of the trailing SELECT, which is the customer
                    // id rather than the row id. Save discards it, because this path only runs
                    // when Id is already positive.
                    sql = @"UPDATE public.""EmailServers""  SET ""Json""=:Json,""ImapServer""=:ImapServer,""ImapConnectionType""=:ImapConnectionType, ""ImapPort""=:ImapPort,""SmtpServer""=:SmtpServer,""SmtpPort""=:SmtpPort,""SmtpConnectionType""=:SmtpConnectionType,""PopServer""=:PopServer,""PopPort""=:PopPort,""PopConnectionType""=:PopConnectionType,""Name""=:Name,""Domains""=:Domains,""ImapLoginType""=:ImapLoginType,""SmtpLoginType""=:SmtpLoginType  WHERE ""Id""=:Id; SELECT :CustomerId ";
                }

                // Dapper binds each :Name placeholder in the chosen statement to the property of
                // the same name on this object.
                var id = cnn.ExecuteScalar<long>(sql, new
                {
                    Id = server.Id,
                    SmtpServer = server.SmtpServer,
                    SmtpConnectionType = server.SmtpConnectionType,
                    SmtpPort = server.SmtpPort,
                    ImapServer = server.ImapServer,
                    ImapPort = server.ImapPort,
                    ImapConnectionType = server.ImapConnectionType,
                    PopConnectionType = server.PopConnectionType,
                    PopPort = server.PopPort,
                    PopServer = server.PopServer,
                    Json = server.Json,
                    CustomerId = server.CustomerId,
                    ServerId = server.Id,
                    Name=server.Name,
                    Domains=server.Domains,
                    ImapLoginType=server.ImapLoginType,
                    SmtpLoginType=server.SmtpLoginType
                });

                // Only an Id of exactly 0 receives the generated key. A negative Id also takes the
                // insert path but keeps its original value.
                if (server.Id == 0)
                {
                    server.Id = id;
                }
                return server;
            }
        }

        /// <summary>
        /// Delete mail server
        /// </summary>
        /// <param name="id">Mail server ID</param>
        public void Delete(long id)
        {
            using (var cnn = GetConnection())
            {
                // Rows are removed from leaves to roots: attachments by message, messages by
                // folder, and folders by user email. Each level is located through nested
                // subqueries on UserEmails.ServerId, so the UserEmails rows have to be deleted
                // last; otherwise the earlier statements could no longer find their targets. The
                // server row itself goes just before them.
                cnn.Execute(@"DELETE FROM public.""EmailAttachments"" WHERE ""MessageId"" IN (SELECT ""Id"" FROM public.""EmailMessages"" WHERE ""FolderId"" IN (SELECT ""Id"" FROM public.""EmailFolders"" WHERE ""UserEmailId"" IN (SELECT ""Id"" FROM public.""UserEmails"" WHERE ""ServerId""=:id)));DELETE FROM public.""EmailMessages"" WHERE ""FolderId"" IN (SELECT ""Id"" FROM public.""EmailFolders"" WHERE ""UserEmailId"" IN (SELECT ""Id"" FROM public.""UserEmails"" WHERE ""ServerId""=:id));DELETE FROM public.""EmailFolders"" WHERE ""UserEmailId"" IN (SELECT ""Id"" FROM public.""UserEmails"" WHERE ""ServerId""=:id);DELETE FROM public.""EmailServers"" WHERE ""Id""=:id;DELETE FROM public.""UserEmails"" WHERE ""ServerId""=:id;",
                    new { id = id }, commandType: CommandType.Text);
            }
        }

        /// <summary>
        /// Get mail server address by domain.
        /// </summary>
        /// <param name="domain">Domain name</param>
        /// <returns>Mail server address that <paramref name="domain"/> refers to</returns>
        public EmailServer GetByDomain(string domain, int customerId)
        {
            // A null or empty domain returns null without querying.
            if (string.IsNullOrEmpty(domain))
            {
                return null;
            }

            // Spaces are stripped from Domains before splitting, so a stored "a.com, b.com"
            // matches "b.com". The comparison is exact and case-sensitive. If several of the
            // customer's servers list the domain, LIMIT 1 returns only one of them.
            using (var cnn = GetConnection())
            {
                // Matches the domain against each entry of the comma-separated "Domains" column.
                return cnn.QueryFirstOrDefault<EmailServer>(@"SELECT  ""Id"" ,""ImapLoginType"",""SmtpLoginType"",""ImapServer"" ,""ImapPort""  ,""SmtpServer"" ,""SmtpPort"" ,""PopServer"" ,""PopPort"" ,""Timestamp""  ,""CustomerId"",""SmtpConnectionType"",""PopConnectionType"",""ImapConnectionType"",""Json"",""Name"",""Domains"" FROM public.""EmailServers"" WHERE :domain = ANY(string_to_array(replace(""Domains"", ' ', ''), ',')) AND ""CustomerId"" = :customerId LIMIT 1",
                    new { domain = domain, customerId = customerId }, commandType: CommandType.Text);
            }
        }

        #endregion
    }
}
