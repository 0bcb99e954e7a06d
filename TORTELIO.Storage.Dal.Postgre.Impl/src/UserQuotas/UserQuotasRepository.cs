/*
 * Keeps quota definitions in UserQuotas and per-user counters in UserMetrics, where each metrics
 * row links to a quota through QuotaId. The quota methods create, rename, resize and delete
 * definitions. The metrics methods store counters, recompute them from Files, DocumentVersions and
 * Documents, and move users between quotas. Every method opens its own connection from the base
 * class and runs its statements on it, with no transaction shown.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Dal.UserQuotas;
using TORTELIO.Storage.Server.Dal.UserQuotas.Entities;
using TORTELIO.Storage.Server.Contracts.Helpers;

namespace TORTELIO.Storage.Dal.Postgre.Impl.UserQuotas
{
	public class UserQuotasRepository : RepositoryBase, IUserQuotasRepository
	{
        public UserQuotasRepository(IConnectionProvider connectionProvider) : base(connectionProvider, ConstsRepositories.R7StorageServerConnection) { }
        public UserQuota Add(UserQuota quota)
		{
		    using (var connection = GetConnection())
		    {
		    	// RETURNING hands back the generated Id, which QueryFirst reads and writes onto
		    	// the same object that is returned.
		    	quota.Id = connection.QueryFirst<long>("INSERT INTO public.\"UserQuotas\" (\"Name\",\"Size\",\"CustomerId\",\"IsDefault\") VALUES(:Name,:Size,:CustomerId,:IsDefault) RETURNING \"Id\"",
                    new { quota.Name, quota.Size, quota.CustomerId, quota.IsDefault }, commandType: CommandType.Text);
		        return quota;
		    }
        }

        public CustomerQuotaMetrics GetMetricsByCustomer(int customerId)
        {
            // Sums counters over the customer's users whose Status is not -1. The inner join
            // leaves out users without a UserMetrics row, and with no matching rows the single
            // aggregate row holds NULL sums.
            var sql = @"SELECT SUM(""FilesCount"") AS FilesCount, SUM(""DocumentsCount"") AS DocumentsCount, SUM(""UsedMemory"") AS UsedMemory FROM public.""Users"" u " +
                        $@" JOIN public.""UserMetrics"" as m " +
                        @"  ON u.""Id"" =m.""UserId"" " +
                        @" WHERE  u.""CustomerId"" =:customerId AND u.""Status"" != -1  ";

			using (var connection = GetConnection())
			{
                return connection.Query<CustomerQuotaMetrics>(sql, new { customerId }, commandType: CommandType.Text).FirstOrDefault();
            }
		}

	    public UserMetrics AddMetrics(UserMetrics metrics)
	    {
	        using (var connection = GetConnection())
	        {
                // An Id above zero is taken to mean the row already exists. The UPDATE then
                // matches on UserId, and the Id already on the object is returned as it is.
                if (metrics.Id > 0)
                {
                    connection.Query("UPDATE public.\"UserMetrics\" SET \"UserId\" = :UserId, \"FilesCount\" = :FilesCount, \"DocumentsCount\" =:DocumentsCount, \"UsedMemory\"=:UsedMemory WHERE \"UserId\" = :UserId;",
                        new { metrics.UserId, metrics.FilesCount, metrics.DocumentsCount, metrics.UsedMemory, metrics.QuotaId}, commandType: CommandType.Text);
                }
                else
                {
                    // A new row gets its Id from RETURNING, so a later call with the same object
                    // takes the update branch.
                    metrics.Id = connection.Query<long>("INSERT INTO public.\"UserMetrics\"(\"UserId\", \"FilesCount\", \"DocumentsCount\", \"UsedMemory\",\"QuotaId\")" +
                                                        " VALUES(:UserId, :FilesCount, :DocumentsCount, :UsedMemory,:QuotaId) RETURNING \"Id\" "
                        , new { metrics.UserId, metrics.FilesCount, metrics.DocumentsCount, metrics.UsedMemory, metrics.QuotaId }, commandType: CommandType.Text).First();
                }
                
	            return metrics;
	        }
        }

	    public UserMetrics CalculateMetrics(long userId, List<long> excludeFolders)
	    {
	        using (var connection = GetConnection())
	        {
                // Counts joined file rows, one per document version, and sums their Size over
                // documents the user owns.
                var sql = "SELECT  count(f.\"Id\") as FilesCount, SUM(f.\"Size\") as UsedMemory FROM public.\"Files\" f " +
                          "JOIN public.\"DocumentVersions\" dv ON dv.\"FileId\" = f.\"Id\" " +
                          "JOIN public.\"Documents\" d ON d.\"Id\" = dv.\"DocumentId\" " +
                          "WHERE d.\"OwnerId\" = :userId ";
	            // Folder ids are formatted as numbers into a NOT IN list. With no folders the
	            // filter is left off, and every document the user owns counts.
	            if (excludeFolders.FastAny()) sql += " AND d.\"DirectoryId\" NOT IN (" + excludeFolders.ToInJoin(x => x.ToString()) + ")";
	            var metrics = connection.Query<UserMetrics>(sql, new { userId }, commandType: CommandType.Text).FirstOrDefault();

                // Ensures there is an object to receive DocumentsCount and UserId below.
                if (metrics == null) metrics= new UserMetrics();
                // Documents are counted separately because the join above yields a row per
                // version. For example, two documents with three versions and one version give
                // FilesCount 4 but DocumentsCount 2.
                sql = "SELECT  count(\"Id\")  FROM public.\"Documents\" WHERE \"OwnerId\" = :userId";
                if (excludeFolders.FastAny()) sql += " AND \"DirectoryId\" NOT IN (" + excludeFolders.ToInJoin(x => x.ToString()) + ")";
	            metrics.DocumentsCount = connection.Query<int>(sql, new { userId }, commandType: CommandType.Text).FirstOrDefault();
                // Neither query selects UserId, so it is copied from the argument.
                metrics.UserId = userId;
                return metrics;
	        }
	    }

	    public void Delete(long id)
	    {
	        using (var connection = GetConnection())
	        {
	            // Both statements run as one command: the quota row is removed first, then metrics
	            // rows that pointed at it get QuotaId NULL.
	            connection.Query("DELETE FROM public.\"UserQuotas\" WHERE \"Id\" = :id; UPDATE public.\"UserMetrics\" SET \"QuotaId\" = NULL WHERE \"QuotaId\" = :id; ", new { id }, commandType: CommandType.Text);
	        }
	    }

        public UserQuota Get(long id)
        {
            using (var connection = GetConnection())
            {
                return connection.Query<UserQuota>("SELECT \"Id\", \"Name\", \"Size\", \"CustomerId\",\"IsDefault\" FROM public.\"UserQuotas\" WHERE \"Id\" = :id", new { id }, commandType: CommandType.Text).FirstOrDefault();
            }
        }

        public IEnumerable<UserQuota> GetAll()
	    {
			using (var connection = GetConnection())
			{
			    return connection.Query<UserQuota>("SELECT \"Id\", \"Name\", \"Size\", \"CustomerId\",\"IsDefault\" FROM public.\"UserQuotas\"", commandType: CommandType.Text);
			}
		}

        public UserMetrics GetMetricsByUser(long userId)
        {
            using (var connection = GetConnection())
            {
                return connection.Query<UserMetrics>("SELECT \"Id\", \"UserId\", \"FilesCount\", \"DocumentsCount\", \"UsedMemory\", \"QuotaId\" FROM public.\"UserMetrics\" WHERE \"UserId\" = :userId", new { userId }, commandType: CommandType.Text).FirstOrDefault();
            }
        }

        public UserMetrics GetMetricsByUser(List<long> userIds)
        {
            // Ids are formatted into an IN list. With no ORDER BY, which matching row comes back
            // first is not fixed.
            var sql = $"SELECT \"Id\", \"UserId\", \"FilesCount\", \"DocumentsCount\", \"UsedMemory\", \"QuotaId\" FROM public.\"UserMetrics\" WHERE \"UserId\"  IN ({userIds.ToInJoin(x => x.ToString())})";

            using (var connection = GetConnection())
            {
                return connection.Query<UserMetrics>(sql, commandType: CommandType.Text).FirstOrDefault();
            }
        }

        public IEnumerable<CounterContainer<long>> GetUsersCount(IEnumerable<long> ids, IEnumerable<int> customerIds)
        {
            // An empty id list returns an empty list without building SQL or opening a connection.
            if (!ids.FastAny()) return new List<CounterContainer<long>>();

            var customerQuery = string.Empty;
            if (customerIds.FastAny())
            {
                // The optional customer filter is appended to the inner JOIN condition, where it
                // drops non-matching users just as a WHERE condition would.
                customerQuery = "AND u.\"CustomerId\" IN (" + customerIds.ToInJoin(x => x.ToString()) + ")" ;
            }

            // Counts users whose Status is not -1 per QuotaId, with the quota id aliased as
            // Entity. A quota with no such users produces no row, so the result can be shorter
            // than ids.
            var sql = @"SELECT Count(*), ""QuotaId"" as Entity FROM public.""UserMetrics"" as m " +
                        $@"JOIN public.""Users"" u ON u.""Id"" = m.""UserId"" {customerQuery} AND u.""Status"" != -1 " +
                        @"WHERE ""QuotaId"" IN (" + ids.ToInJoin(x => x.ToString()) + ") GROUP BY \"QuotaId\" ";

            using (var connection = GetConnection())
            {
                return connection.Query<CounterContainer<long>>(sql, commandType: CommandType.Text);
            }
        }

	    public void SetByDefaultQuota(long quotaId)
	    {
	        using (var connection = GetConnection())
	        {
	            // Moves every metrics row on the given quota to the quota whose Id is 1.
	            connection.Query(@"UPDATE public.""UserMetrics"" SET ""QuotaId"" = 1 WHERE ""QuotaId"" = :quotaId", new { quotaId }, commandType: CommandType.Text);
	        }
	    }

	    public void SetByDefaultQuotaByCustomer(long quotaId, int customerId)
	    {
	        using (var connection = GetConnection())
	        {
	            // The subquery picks the customer's IsDefault quota, using LIMIT 1 without an
	            // order. If the customer has none, the scalar subquery yields NULL and the moved
	            // rows end up with no quota.
	            connection.Query(@"UPDATE public.""UserMetrics"" SET ""QuotaId"" = (SELECT ""Id"" FROM public.""UserQuotas"" WHERE ""CustomerId""=:customerId AND ""IsDefault"" = true LIMIT 1 ) WHERE ""QuotaId"" = :quotaId", new { quotaId, customerId }, commandType: CommandType.Text);
	        }
	    }

        public void SetUserQuota(long quotaId, long userId)
	    {
	        using (var connection = GetConnection())
	        {
	            // Creates a metrics row with zero counters when the user has none. Otherwise only
	            // QuotaId changes and the stored counters stay, which needs UserId to be unique in
	            // UserMetrics.
	            connection.Query(@"INSERT INTO public.""UserMetrics""(""UserId"", ""FilesCount"", ""DocumentsCount"",""UsedMemory"", ""QuotaId"") VALUES(:userId,0,0,0,:quotaId) ON CONFLICT(""UserId"") DO UPDATE SET ""QuotaId"" = :quotaId", new { userId, quotaId}, commandType: CommandType.Text);
	        }
	    }

	    public UserQuota Update(UserQuota quota)
	    {
	        using (var connection = GetConnection())
	        {
	            // Only Name and Size are written. CustomerId and IsDefault stay as stored, and the
	            // passed object is returned unchanged.
	            connection.Query("UPDATE public.\"UserQuotas\" SET \"Name\" =:name, \"Size\" = :size WHERE \"Id\" = :id", new { quota.Name, quota.Size, quota.Id }, commandType: CommandType.Text);
	            return quota;
	        }
	    }

	    public void DeleteQuotaFromUser(long userId)
	    {
	        using (var connection = GetConnection())
	        {
	            // Clears only the quota link; the counters in the row are kept.
	            connection.Query(@"UPDATE public.""UserMetrics"" SET ""QuotaId"" = NULL WHERE ""UserId"" = :userId", new { userId }, commandType: CommandType.Text);
	        }
	    }

	    public IEnumerable<long> GetUsersWithLargeQuota(List<long> userIds, long size)
	    {
            using (var connection = GetConnection())
	        {
	            // The inner join skips users without a quota, and the comparison is strict, so a
	            // quota exactly equal to size is not reported.
	            return connection.Query<long>(" SELECT um.\"UserId\" FROM public.\"UserMetrics\" um " +
                    "  JOIN public.\"UserQuotas\" uq ON uq.\"Id\" = um.\"QuotaId\" " +
                    $" WHERE um.\"UserId\" IN ({userIds.ToInJoin(x => x.ToString())}) AND uq.\"Size\" > :size  ", new { size }, commandType: CommandType.Text);
            }
        }

        public void SetQuotayRole(long roleId, long quotaId, bool isQuotaDown) {}
    }
}
