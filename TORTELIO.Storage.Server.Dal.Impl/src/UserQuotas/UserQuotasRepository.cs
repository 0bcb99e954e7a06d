/*
 * Manages storage quotas and per-user usage metrics in SQL Server through Dapper. UserQuotas holds
 * named size limits tied to a customer, and UserMetrics holds a row per user with file, document
 * and memory counts plus a QuotaId link to a quota. CalculateMetrics recomputes usage from Files,
 * DocumentVersions and Documents, and AddMetrics stores a metrics object. The other methods
 * assign, reassign or clear QuotaId on metrics rows, or read totals per customer and per quota.
 * Each method opens its own connection, so calls share no state beyond the database.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.UserQuotas;
using TORTELIO.Storage.Server.Dal.UserQuotas.Entities;

namespace TORTELIO.Storage.Server.Dal.Impl.UserQuotas
{
    public class UserQuotasRepository : RepositoryBase, IUserQuotasRepository
    {
        public UserQuotasRepository () : base (ConstsRepositories.R7StorageServerConnection)
        {
        }

        public UserQuota Add (UserQuota quota)
        {
            const string cmd = "INSERT INTO [dbo].[UserQuotas](Name,Size,CustomerId,IsDefault) VALUES(@name,@size,@customerId,@isDefault) " +
            "SELECT @@IDENTITY";
            using (var connection = GetConnection ()) {
                quota.Id = connection.QueryFirst<long> (cmd, new { name = quota.Name, size = quota.Size, customerId = quota.CustomerId, isDefault = quota.IsDefault },
                    commandType: CommandType.Text);
            }
            return quota;
        }

        /// <summary>
        /// Sums usage over the customer's users, skipping users whose Status is -1. The inner join
        /// means only users with a UserMetrics row count; with no such user the SUMs are NULL in
        /// the single aggregate row.
        /// </summary>
        public CustomerQuotaMetrics GetMetricsByCustomer (int customerId)
        {
            var cmd = "SELECT SUM([FilesCount]) as FilesCount , " +
                      "SUM([DocumentsCount]) as DocumentsCount, " +
                      "SUM([UsedMemory]) as UsedMemory " +
                      "FROM [dbo].[Users] u  JOIN [dbo].[UserMetrics] as m  " +
                      " ON u.[Id] =m.[UserId] "
                      + " WHERE  u.[CustomerId] =@customerId AND u.[Status] != -1  ";
            using (var connection = GetConnection ())
                return connection.Query<CustomerQuotaMetrics> (cmd, new { customerId }, commandType: CommandType.Text).FirstOrDefault ();
        }

        /// <summary>
        /// Chooses the path by Id: a positive Id updates the existing row, otherwise a new row is
        /// inserted and its identity is written to Id. The update matches on UserId rather than Id
        /// and does not write QuotaId, so the stored quota link is kept.
        /// </summary>
        public UserMetrics AddMetrics (UserMetrics metrics)
        {
            var insertCmd = "INSERT INTO [dbo].[UserMetrics](UserId, FilesCount, DocumentsCount, UsedMemory,QuotaId) VALUES(" +
                            " @UserId, @FilesCount, @DocumentsCount, @UsedMemory,@QuotaId); "
                            + " SELECT @@Identity ";
            var updateCmd = "UPDATE [dbo].[UserMetrics] SET UserId = @UserId, FilesCount = @FilesCount, DocumentsCount =@DocumentsCount, " +
                            "UsedMemory=@UsedMemory WHERE UserId = @UserId;";
            using (var connection = GetConnection ()) {
                if (metrics.Id > 0) {
                    connection.Query (updateCmd, new { metrics.UserId, metrics.FilesCount, metrics.DocumentsCount, metrics.UsedMemory,metrics.QuotaId },
                        commandType: CommandType.Text);
                }
                else {
                    metrics.Id = connection.Query<long> (insertCmd, new { metrics.UserId, metrics.FilesCount, metrics.DocumentsCount, metrics.UsedMemory,metrics.QuotaId },
                        commandType: CommandType.Text)
                        .First ();
                }
            }
            return metrics;
        }

        /// <summary>
        /// The first query joins each file to its document versions and documents owned by the
        /// user, counting f.Id and summing Size over those joined rows. Because that join yields a
        /// row per version-file pair, documents are counted by a separate query on Documents alone.
        /// Nothing is written here.
        /// </summary>
        public UserMetrics CalculateMetrics (long userId, List<long> excludeFolders)
        {
            using (var connection = GetConnection ()) {
                var cmd = "SELECT  count(f.[Id]) as FilesCount, " +
                          "SUM(Size) as UsedMemory " +
                          "FROM [dbo].[Files] f with(nolock)" +
                          " JOIN [dbo].[DocumentVersions] dv with(nolock) ON dv.FileId =  f.Id " +
                          "JOIN [dbo].[Documents] d with(nolock) ON d.Id = dv.DocumentId " +
                          "WHERE d.OwnerId = @userId ";

                // Excluded folder ids are written into the SQL as a NOT IN list, e.g. ids 5 and 9
                // exclude documents in those two directories. The same filter is repeated for the
                // document count below.
                if (excludeFolders.FastAny ())
                    cmd += " AND d.DirectoryId NOT IN (" + excludeFolders.ToInJoin<long> (x => x.ToString ()) + ")";

                var metrics = connection.Query<UserMetrics> (cmd, new { userId }, commandType: CommandType.Text).FirstOrDefault ();

                cmd = "SELECT  count([Id])   FROM [dbo].[Documents] with(nolock) WHERE OwnerId = @userId ";
                if (excludeFolders.FastAny ())
                    cmd += " AND DirectoryId NOT IN (" + excludeFolders.ToInJoin<long> (x => x.ToString ()) + ")";

                // An aggregate query without GROUP BY returns one row, but a new UserMetrics is
                // still created if mapping yields null, so DocumentsCount and UserId can always be
                // set.
                if (metrics == null)
                    metrics = new UserMetrics ();

                metrics.DocumentsCount =
                    connection.Query<int> (cmd, new { userId }, commandType: CommandType.Text).FirstOrDefault ();

                metrics.UserId = userId;
                return metrics;
            }
        }

        /// <summary>
        /// Deletes the quota and, in the same batch, clears QuotaId on every metrics row that
        /// pointed to it, leaving those users with no quota.
        /// </summary>
        public void Delete (long id)
        {
            const string cmd = "DELETE FROM [dbo].[UserQuotas] WHERE Id = @id; " + 
                "UPDATE [dbo].[UserMetrics] SET [QuotaId] = NULL WHERE [QuotaId] = @id; ";
            using (var connection = GetConnection ()) {
                connection.Query (cmd, new { id }, commandType: CommandType.Text);
            }
        }

        public UserQuota Get (long id)
        {
            const string cmd = "SELECT Id, Name, Size, CustomerId,IsDefault FROM [dbo].[UserQuotas] " +
                         "WHERE Id = @id";
            using (var connection = GetConnection ())
                return connection.Query<UserQuota> (cmd, new { id }, commandType: CommandType.Text).FirstOrDefault ();
        }

        /// <summary>
        /// Reads every quota, with no customer filter.
        /// </summary>
        public IEnumerable<UserQuota> GetAll ()
        {
            const string cmd = "SELECT Id, Name, Size, CustomerId,IsDefault FROM [dbo].[UserQuotas]";
            using (var connection = GetConnection ())
                return connection.Query<UserQuota> (cmd, commandType: CommandType.Text);
        }

        public UserMetrics GetMetricsByUser (long userId)
        {
            const string query = "SELECT Id, UserId, FilesCount, DocumentsCount, UsedMemory, QuotaId FROM [dbo].[UserMetrics] " +
                                 "WHERE UserId = @userId";
            using (var connection = GetConnection ())
                return connection.Query<UserMetrics> (query, new { userId }, commandType: CommandType.Text)
                    .FirstOrDefault ();
        }

        /// <summary>
        /// For each requested quota id, counts users whose metrics row references it. The count can
        /// be narrowed to given customers and always skips users with Status -1. An empty ids list
        /// returns an empty result without a query. A quota with no users gives no row rather than
        /// a zero. The customer filter sits in the inner join's ON clause, which filters the same
        /// as WHERE.
        /// </summary>
        public  IEnumerable<CounterContainer<long>> GetUsersCount(IEnumerable<long> ids, IEnumerable<int> customerIds)
        {
            if (!ids.FastAny ())
            {
                return new List<CounterContainer<long>>();
            }
            var customerSql = string.Empty;
            if (customerIds.FastAny ())
            {
                customerSql = "AND u.CustomerId IN (" + customerIds.ToInJoin<int> (x => x.ToString()) +")";
            }
            var cmd = "SELECT Count(*) as Count, m.QuotaId as Entity FROM [dbo].[UserMetrics] m with(nolock) " +
                      $"JOIN [dbo].[Users] u with(nolock) ON u.Id = m.UserId {customerSql} AND u.[Status] != -1 " +
                      "WHERE m.QuotaId IN ("+ids.ToInJoin<long>(x=>x.ToString()) + ") GROUP BY m.QuotaId ";
            using (var connection = GetConnection ())
                return connection.Query<CounterContainer<long>>(cmd, commandType: CommandType.Text);
        }

        /// <summary>
        /// Set by default quota for all users wich use quota 
        /// </summary>
        /// <param name="quotaId">Deleted quota id</param>
        public void SetByDefaultQuota (long quotaId)
        {
            // Moves every metrics row from the given quota to quota id 1.
            const string cmd = "UPDATE [dbo].[UserMetrics] SET QuotaId = 1 WHERE QuotaId = @quotaId";
            using (var connection = GetConnection ()) {
                connection.Query (cmd, new { quotaId }, commandType: CommandType.Text);
            }
        }

        /// <summary>
        /// Set by default quota by customer for all users wich use quota 
        /// </summary>
        /// <param name="quotaId">Deleted quota id</param>
        /// <param name="customerId">Customer id</param>
        public  void SetByDefaultQuotaByCustomer(long quotaId, int customerId)
        {
            // The replacement is a quota of the customer marked IsDefault. If the customer has
            // none, the subquery yields NULL and QuotaId becomes NULL. If several are marked, TOP
            // 1 without ORDER BY picks any one of them.
            const string cmd = "UPDATE [dbo].[UserMetrics] SET [QuotaId] = (SELECT TOP 1 [Id] FROM [dbo].[UserQuotas] WHERE [CustomerId]=@customerId AND [IsDefault] = 1) WHERE [QuotaId] = @quotaId";
            using (var connection = GetConnection ()) {
                connection.Query (cmd, new { quotaId = quotaId, customerId=customerId }, commandType: CommandType.Text);
            }
        }

        public void SetUserQuota (long quotaId, long userId)
        {
            // First inserts a zeroed metrics row when the user has none, then sets QuotaId, so the
            // call works whether or not the row exists. On an existing row only QuotaId changes.
            const string cmd = "INSERT INTO [dbo].[UserMetrics](UserId, FilesCount, DocumentsCount,UsedMemory, QuotaId) " +
                               " SELECT @UserId, 0,0,0, @QuotaId WHERE NOT EXISTS( SELECT TOP 1 1 FROM [dbo].[UserMetrics] WHERE UserId = @UserId); " +
                               "UPDATE [dbo].[UserMetrics] SET QuotaId = @QuotaId WHERE UserId = @UserId;";
            using (var connection = GetConnection ()) {
                connection.Query (cmd, new {UserId = userId, QuotaId = quotaId}, commandType: CommandType.Text);
            }
        }

        public UserQuota Update (UserQuota quota)
        {
            // Changes only Name and Size; CustomerId and IsDefault stay as stored, whatever the
            // passed object holds.
            const string cmd = "UPDATE [dbo].[UserQuotas] SET Name =@name, Size = @size " +
                               "WHERE Id = @id";
            using (var connection = GetConnection ()) {
                connection.Query (cmd, new { name = quota.Name, size = quota.Size, id = quota.Id },
                    commandType: CommandType.Text);
            }
            return quota;
        }

        public void DeleteQuotaFromUser (long userId)
        {
            // Clears the quota link but keeps the user's metrics row and its counts.
            const string cmd = "UPDATE [dbo].[UserMetrics] SET QuotaId = NULL WHERE UserId = @userId";
            using (var connection = GetConnection ()) {
                connection.Query (cmd, new { userId }, commandType: CommandType.Text);
            }
        }
    }
}
