/*
 * Looks up a tenant's owner and a user's subscription state. GetByTenantId returns the OwnerId of
 * the Customers row whose Id matches, or 0 when there is none. HasSubscription looks for a
 * core_subscription row marking the user as unsubscribed from send_whats_new.
 */
using System.Linq;
using Dapper;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Payments.Repositories;
using TORTELIO.Storage.Server.Dal.Notifications.Entities;

namespace TORTELIO.Storage.Server.Dal.Impl.Payments
{
    public class TenantRepository : RepositoryBase, ITenantRepository
    {
        public TenantRepository() : base(ConstsRepositories.R7StorageServerConnection)
        {
        }

        public long GetByTenantId(int tenant)
        {
            var query = " SELECT [OwnerId] FROM [dbo].[Customers]  WHERE  [Id] =@tenant"; 
            using (var connection = GetConnection())
            {
                return connection.Query<long>(query, new {tenant}).FirstOrDefault();
            }
        }

        public bool HasSubscription(long userId)
        {
            string sql = @"SELECT 1 as HasSub FROM core_subscription t 
                WHERE t.recipient = :userId and t.`action` ='send_whats_new' and t.unsubscribed=1";

            using (var connection = GetConnection())
            {
                // The result is inverted, so finding such an unsubscribed row yields false, and no
                // row yields true.
                return !connection.Query<bool>(sql, new {userId}).ToList().Any();
            }
        }
    }
}
