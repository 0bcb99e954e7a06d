/*
 * Reads and upserts the per-customer row of the LdapSyncSchedule table that records a last date,
 * with one connection per call.
 */
using System.Data;
using System.Linq;
using Dapper;
using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Dal.Import;
using TORTELIO.Storage.Server.Dal.Import.Entities;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Import
{
    public sealed class LdapSyncScheduleRepository : RepositoryBase, ILdapSyncScheduleRepository
    {
        public LdapSyncScheduleRepository(IConnectionProvider connectionProvider) : base(connectionProvider, ConstsRepositories.R7StorageServerConnection)
        {
        }

        /// <summary>
        /// Returns null when the customer has no row yet.
        /// </summary>
        public LdapSyncSchedule Get(int customerId)
        {
            using IDbConnection db = GetConnection();
            return db.Query<LdapSyncSchedule>(
@"SELECT ""Id"", ""CustomerId"", ""LastDate"" FROM public.""LdapSyncSchedule"" WHERE ""CustomerId""=@customerId", new { customerId }, buffered: true).FirstOrDefault();
        }

        public void SetLastDate(LdapSyncSchedule schedule)
        {
            using IDbConnection db = GetConnection();
            // ON CONFLICT needs a unique constraint or index on CustomerId; the first call inserts
            // the row and later calls only overwrite LastDate.
            db.Query(
@"INSERT INTO public.""LdapSyncSchedule""(""CustomerId"", ""LastDate"") VALUES(@customerId, @lastDate) " +
@" ON CONFLICT (""CustomerId"")  DO UPDATE SET ""LastDate"" = @lastDate; ",
        new { schedule.CustomerId, schedule.LastDate }, buffered: true);
        }
    }
}
