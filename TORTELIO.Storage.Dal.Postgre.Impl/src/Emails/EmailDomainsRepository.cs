/*
 * Maps rows of the PostgreSQL "EmailDomains" table with Dapper, each method opening and disposing
 * its own connection. Adding is idempotent on the domain name: the insert is skipped when the name
 * exists and the stored Id is returned either way. Reads look a domain up by Id, by exact name, or
 * list those of one server and customer; the remaining methods delete a row or replace its Json.
 */
#region Usings
using Dapper;
using Npgsql;
using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Dal.Emails;
using System.Collections.Generic;
using System.Linq;
#endregion

namespace TORTELIO.Storage.Dal.Postgre.Impl.Emails
{
    public class EmailDomainsRepository : RepositoryBase, IEmailDomainsRepository
    {
        const string Select = @"SELECT ""Id"", ""Domain"",""CustomerId"",""ServerId"",""Json"",""Timestamp"" FROM public.""EmailDomains"" ";

        public EmailDomainsRepository(IConnectionProvider connectionProvider)
            : base (connectionProvider, ConstsRepositories.R7StorageServerConnection)
        {
        }

        /// <summary>
        /// Two statements in one batch: a conditional insert, then a select of the Id for that
        /// name. If the domain exists, the existing Id is returned and the passed CustomerId,
        /// ServerId and Json are not stored.
        /// </summary>
        public EmailDomain Add(EmailDomain domain)
        {
            var sql = @"INSERT INTO public.""EmailDomains""(""Domain"",""CustomerId"",""ServerId"",""Json"") 
                        SELECT :Domain, :CustomerId, :ServerId, :Json   
                        WHERE NOT EXISTS(SELECT ""Id"" FROM public.""EmailDomains"" d WHERE d.""Domain"" = :Domain LIMIT 1);
                        SELECT ""Id"" FROM public.""EmailDomains"" WHERE ""Domain"" = :Domain;";

            using var conn = GetConnection();
            // First does not fail here, because after the batch a row for the name is always
            // present.
            domain.Id = conn.Query<long>(sql, new {domain.Domain, domain.CustomerId, domain.ServerId, domain.Json}).First();
            return domain;
        }


        public EmailDomain Get(long id)
        {

            const string sql = Select + @" WHERE ""Id"" = :id LIMIT 1";

            using var conn = GetConnection();
            // Returns null when no row has this Id.
            return conn.QueryFirstOrDefault<EmailDomain>(sql, new { id });
        }

        public IEnumerable<EmailDomain> GetAll(long serverId, int customerId)
        {
            const string sql = Select + @" WHERE ""ServerId"" = :ServerId AND ""CustomerId""=:CustomerId";

            using var conn = GetConnection();

            // Dapper buffers query results by default, so the sequence is filled before the
            // connection is disposed.
            return conn.Query<EmailDomain>(sql, new { serverId, customerId });
        }

        public EmailDomain GetByDomain(string domain)
        {
            var sql = Select + @" WHERE ""Domain"" = :Domain LIMIT 1";

            using var conn = GetConnection();

            // Exact, case-sensitive name match; null when absent.
            return conn.QueryFirstOrDefault<EmailDomain>(sql, new { domain });
        }


        public void Delete(long id)
        {
            const string sql = @"DELETE FROM public.""EmailDomains"" WHERE ""Id"" = :id";

            using var conn = GetConnection();
            conn.Execute(sql, new { id });
        }


        /// <summary>
        /// Replaces the whole Json value; other columns are untouched.
        /// </summary>
        public void UpdateJson (long id, string json)
        {
            const string sql = @"UPDATE public.""EmailDomains"" SET ""Json""=:json WHERE ""Id"" = :id";

            using var conn = GetConnection();
            conn.Execute(sql, new { json, id });
        }
    }
}
