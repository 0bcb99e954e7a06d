/*
 * Looks up customer data in the PostgreSQL Customers table for the payment code, opening a
 * connection per query.
 */
using System.Linq;
using Dapper;
using TORTELIO.Storage.Server.Contracts.Payments.Repositories;
using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Dal;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Payments
{
    public class TenantRepository : RepositoryBase, ITenantRepository
    {
        public TenantRepository(IConnectionProvider connectionProvider)
          : base(connectionProvider, ConstsRepositories.R7StorageServerConnection)
        {
        }

        /// <summary>
        /// Returns the OwnerId of the Customers row whose Id is the tenant; when no such row
        /// exists, FirstOrDefault yields 0.
        /// </summary>
        public long GetByTenantId(int tenant)
        {
            using (var connection = GetConnection())
            {
                var item = (connection.Query<long>(
                    @" SELECT ""OwnerId"" FROM public.""Customers""  WHERE  ""Id"" =:tenant", new
                    {
                        tenant
                    })).FirstOrDefault();

                return item;
            }
        }

        public bool HasSubscription(long userId)
        {
            return true;
        }
    }
}
