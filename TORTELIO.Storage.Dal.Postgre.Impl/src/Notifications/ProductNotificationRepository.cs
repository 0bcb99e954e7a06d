/*
 * Stores product notifications as JSON keyed by Key in the ProductNotification table. Get reads
 * the enabled entry for a key, and Save inserts or overwrites one.
 */
using System.Data;

using Dapper;

using TORTELIO.Storage.Dal.Postgre.Impl;
using TORTELIO.Storage.Server.Dal.Notifications;
using TORTELIO.Storage.Server.Dal.Notifications.Entities;

using System.Linq;
using TORTELIO.Storage.Server.Dal;
namespace TORTELIO.Storage.Dal.Postgre.Impl.Notifications
{
    public class ProductNotificationRepository : RepositoryBase, IProductNotificationRepository
    {
        public ProductNotificationRepository(IConnectionProvider connectionProvider) : base(connectionProvider, ConstsRepositories.R7StorageServerConnection)
        {
        }

        /// <summary>
        /// Disabled rows are skipped, so a disabled key gives null just like a missing one.
        /// </summary>
        public ProductNotificationContainer Get(string key)
        {
            using var dbConnection = GetConnection();
            var data = dbConnection.Query<ProductNotificationContainer>(
                "SELECT \"Id\", \"Key\", \"Json\" FROM public.\"ProductNotification\" " +
                "WHERE \"Key\" = :key AND \"IsEnabled\" = true",
                new { key }, commandType: CommandType.Text);
            return data.FirstOrDefault();
        }
        /// <summary>
        /// ON CONFLICT("Key") needs a unique constraint or index on Key in PostgreSQL. On conflict,
        /// Json and IsEnabled are replaced and ChangeAt is set to the current UTC time.
        /// </summary>
        public void Save(ProductNotificationContainer info)
        {
            using var dbConnection = GetConnection();
            dbConnection.Query(
                "INSERT INTO public.\"ProductNotification\"(\"Key\", \"Json\", \"IsEnabled\") " +
                " VALUES(:Key, :Json, :IsEnabled ) " +
                "  ON CONFLICT(\"Key\") " +
                " DO UPDATE SET \"Key\" = :Key, \"Json\" = :Json, \"IsEnabled\" = :IsEnabled, \"ChangeAt\" = timezone('utc', now())",
                new { info.Key, info.Json, info.IsEnabled }, commandType: CommandType.Text);
        }
    }
}
