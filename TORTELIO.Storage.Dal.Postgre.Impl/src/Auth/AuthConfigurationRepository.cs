/*
 * Reads and writes sign-in configurations, each a JSON body with certificate fields, grouped by an
 * integer type. Insert writes the generated Id back into the caller's object, and
 * DeactivateAllExcept with that Id leaves it as the only active row of its type for
 * GetActiveByType to find.
 */
using Dapper;
using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.Auth.Entities;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Auth
{
    /// <summary>
    /// Stored sign-in configurations (table AuthConfigurations).
    /// </summary>
    public sealed class AuthConfigurationRepository : RepositoryBase, IAuthConfigurationRepository
    {
        /// <summary>
        /// The trailing space lets callers append a WHERE clause directly.
        /// </summary>
        private const string Select = @"SELECT ""Id"",""Type"",""Json"",""Pfx"",""PfxPassword"",""IsActive"" FROM public.""AuthConfigurations"" ";

        public AuthConfigurationRepository(IConnectionProvider connectionProvider)
            : base(connectionProvider, ConstsRepositories.R7StorageServerConnection)
        {
        }

        /// <summary>
        /// The newest active configuration of the type, or null.
        /// </summary>
        public AuthConfiguration GetActiveByType(AuthConfigurationType type)
        {
            using var connection = GetConnection();
            // If several rows of the type are active, the one with the highest Id wins.
            return connection.QueryFirstOrDefault<AuthConfiguration>(Select + @"WHERE ""Type"" = :type AND ""IsActive"" ORDER BY ""Id"" DESC LIMIT 1", new { type = (int)type });
        }

        public AuthConfiguration Insert(AuthConfiguration item)
        {
            using var connection = GetConnection();
            // RETURNING hands back the generated key in the same round trip; the same instance is
            // returned with it set.
            item.Id = connection.ExecuteScalar<long>(@"INSERT INTO public.""AuthConfigurations"" (""Type"",""Json"",""Pfx"",""PfxPassword"",""IsActive"") VALUES (:Type,:Json,:Pfx,:PfxPassword,:IsActive) RETURNING ""Id""",
                new { Type = (int)item.Type, item.Json, item.Pfx, item.PfxPassword, item.IsActive });
            return item;
        }

        public AuthConfiguration Update(AuthConfiguration item)
        {
            using var connection = GetConnection();
            // An Id that matches no row changes nothing and raises no error; the item is returned
            // as given.
            connection.Execute(@"UPDATE public.""AuthConfigurations"" SET ""Type""=:Type,""Json""=:Json,""Pfx""=:Pfx,""PfxPassword""=:PfxPassword,""IsActive""=:IsActive WHERE ""Id""=:Id",
                new { item.Id, Type = (int)item.Type, item.Json, item.Pfx, item.PfxPassword, item.IsActive });
            return item;
        }

        public void DeactivateAllExcept(AuthConfigurationType type, long id)
        {
            using var connection = GetConnection();
            // Rows of other types are untouched; an id that matches no row deactivates every row
            // of the type.
            connection.Execute(@"UPDATE public.""AuthConfigurations"" SET ""IsActive"" = false WHERE ""Type"" = :type AND ""Id"" <> :id", new { type = (int)type, id });
        }
    }
}
