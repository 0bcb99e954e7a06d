/*
 * Keeps one JSON settings row per customer in the CustomerSettings table; Get reads that row and
 * Save creates or overwrites it.
 */
using System.Linq;

using Dapper;

using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Dal.Settings;
using TORTELIO.Storage.Server.Dal.Settings.Entities;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Settings
{
    public sealed class CustomerSettingsRepository : RepositoryBase, ICustomerSettingsRepository
    {
        public CustomerSettingsRepository (IConnectionProvider connectionProvider) : base (connectionProvider,
            ConstsRepositories.R7StorageServerConnection)
        {
        }

        public CustomerSetting Get (int customerId)
        {
            using var connection = GetConnection ();
            var sql =
                "SELECT \"Id\" ,\"CustomerId\" ,\"Json\" ,\"Timestamp\"  FROM public.\"CustomerSettings\"  where \"CustomerId\"=:customerId";
            // FirstOrDefault gives null when the customer has no settings row yet.
            return connection.Query<CustomerSetting> (sql, new {customerId}).FirstOrDefault ();
        }

        public CustomerSetting Save (CustomerSetting settings)
        {
            using var connection = GetConnection ();
            // The INSERT runs only when no row exists for the CustomerId, and the UPDATE always
            // runs afterwards. A first call therefore inserts the row and rewrites the same Json,
            // and later calls overwrite Json.
            var sql =
                "INSERT INTO public.\"CustomerSettings\"(\"CustomerId\",\"Json\")  SELECT :CustomerId ,:Json WHERE NOT EXISTS(SELECT \"Id\" FROM public.\"CustomerSettings\"  WHERE \"CustomerId\"=:CustomerId);  UPDATE public.\"CustomerSettings\" SET \"Json\"=:Json WHERE \"CustomerId\"=:CustomerId;";
            connection.Execute (sql, new {settings.CustomerId, settings.Json});
            // The caller's object comes back as is; its Id and Timestamp are not read from the
            // database.
            return settings;
        }
    }
}
