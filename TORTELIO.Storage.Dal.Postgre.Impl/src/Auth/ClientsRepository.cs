/*
 * Stores application clients (client id, secret, redirect URL and application key) in AuthClients,
 * and authorization codes that link a client to a user in AuthorizationCode. Each method opens and
 * disposes its own connection. Codes are saved, looked up and deleted by their string value.
 */
using Dapper;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Dal.Auth;
using System.Linq;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Auth
{
    public class ClientsRepository : RepositoryBase, IClientsRepository
    {
        /// <summary>
        /// Shared column list for the client lookups. The trailing space lets a WHERE clause be
        /// appended directly.
        /// </summary>
        private const string Select = @"SELECT a.""Id"",a.""Name"",a.""ClientId"",a.""ClientSecret"",a.""RedirectUrl"",a.""ApplicationKey"",a.""Timestamp"" " +
                                      @"FROM public.""AuthClients"" a ";

        private const string SelectCode = @"SELECT ac.""Id"",ac.""Code"",ac.""ClientId"",ac.""UserId"",ac.""Timestamp"" " +
                                          @"FROM public.""AuthorizationCode"" ac";


        public ClientsRepository(IConnectionProvider connectionProvider) : base(connectionProvider,
            ConstsRepositories.R7StorageServerConnection)
        {

        }

        /// <summary>
        /// Returns the default value when no client has this ClientId.
        /// </summary>
        public AuthClient GetByClientId(string clientId)
        {
            using (var connection = GetConnection())
            {
                return connection.QueryFirstOrDefault<AuthClient>(
                    Select + @" WHERE a.""ClientId"" = :clientId LIMIT 1", new { clientId });
            }
        }

        /// <summary>
        /// Inserts only when no row already holds the same code string, so saving an existing code
        /// changes nothing. The query's parameters are bound from the code object's properties.
        /// </summary>
        public void SaveCode(AuthorizationCode code)
        {
            using (var connection = GetConnection())
            {
                connection.Execute(
                @"INSERT INTO public.""AuthorizationCode""(" +
                    @"""Code"",""ClientId"",""UserId"") " +
                @"SELECT :code, :clientId, :userId " +
                @"WHERE NOT EXISTS( "+
                    @"SELECT ""Id"" FROM public.""AuthorizationCode"" WHERE ""Code"" = :code LIMIT 1) ", code);
            }
        }

        public AuthorizationCode GetCode(string code)
        {
            using (var connection = GetConnection())
            {
                return connection.QueryFirstOrDefault<AuthorizationCode>(
                    SelectCode + @" WHERE ac.""Code"" = :code LIMIT 1",
                    new { code });
            }
        }

        /// <summary>
        /// Timestamp is not inserted. The database-assigned Id is written back onto the same
        /// instance, and that instance is returned.
        /// </summary>
        public AuthClient AddClient(AuthClient client)
        {
            using (var connection = GetConnection())
            {
                client.Id = connection.ExecuteScalar<long>(
                    @"INSERT INTO public.""AuthClients""(""Name"", ""ClientId"", ""ClientSecret"", ""RedirectUrl"", ""ApplicationKey"") " +
                    @"VALUES(:name, :clientId, :clientSecret, :redirectUrl, :applicationKey) RETURNING ""Id"";",
                    client);

                return client;
            }
        }

        /// <summary>
        /// Removes every row holding this code. Nothing is reported when none exist.
        /// </summary>
        public void DeleteCode(string code)
        {
            using (var connection = GetConnection())
            {
                connection.Execute(@"DELETE FROM public.""AuthorizationCode"" WHERE ""Code""=:code", new { code });
            }
        }

        /// <summary>
        /// Unlike the other lookups, this has no LIMIT, so all matching rows are read and the first
        /// one is returned. With no ORDER BY, which client wins when several share a key depends on
        /// the database.
        /// </summary>
        public AuthClient GetByApplicationKey(string key)
        {
            using var connection = GetConnection();
            return connection.Query<AuthClient>(Select + @" WHERE a.""ApplicationKey"" = :key", new {key}).FirstOrDefault();
        }
    }
}
