/*
 * Reads and writes id mappings for exported documents and users in the ExportedDocuments and
 * ExportedUsers tables through Dapper, opening one connection per call. Both Save overloads insert
 * only when the FromId is not yet stored, so the first recorded target stays until DeleteByFromId
 * clears a document mapping. User lookups run the other way, from target ids back to the stored
 * source id and tenant.
 */
using System.Collections.Generic;
using Dapper;
using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Dal.Files;
using System.Data;
using System.Data.Common;
using System.Linq;


namespace TORTELIO.Storage.Dal.Postgre.Impl.Files
{
    public sealed class ExportedDocumentRepository: RepositoryBase,IExportedDocumentRepository
    {
        public ExportedDocumentRepository(IConnectionProvider connectionProvider) : base(connectionProvider, ConstsRepositories.R7StorageServerConnection)
        {

        }

        public void Save(string fromUserId,long toId,int tenant)
        {
            using (var connection = GetConnection())
            {
                var parameters = new {FromId = fromUserId, ToId = toId, Tenant = tenant};
                // A user already recorded under this fromUserId is left unchanged, and the toId
                // and tenant from a repeat call are dropped.
                const string sql = @"INSERT INTO public.""ExportedUsers"" (""FromId"" ,""ToId"",""TenantId"")  SELECT  :FromId ,:ToId,:Tenant WHERE Not exists(SELECT ""FromId"" FROM public.""ExportedUsers"" d " +
                                   @" WHERE d.""FromId""=:FromId);";
                connection.Execute(sql, parameters, commandType: CommandType.Text);
            }

        }

        public void Save(List<ExportedDocument> items)
        {
            const string sql = @"INSERT INTO public.""ExportedDocuments"" (""FromId"" ,""ToId"")  SELECT  :FromId ,:ToId WHERE Not exists(SELECT ""FromId"" FROM public.""ExportedDocuments"" d " +
                               @" WHERE d.""FromId""=:FromId);";

            using (var connection = GetConnection())
            {
                // One statement runs per item, so a later duplicate FromId in the same list is
                // skipped by the guard.
                foreach (var item in items)
                {
                    var parameters = new {FromId = item.FromId, ToId = item.ToId};
                    connection.Execute(sql, parameters, commandType: CommandType.Text);

                }
            }
        }

        public ExportedDocument GetByFromId(long id)
        {
            using (var connection = GetConnection())
            {
                var parameters = new { FromId = id };
                const string sql = "SELECT \"ToId\",\"FromId\" FROM public.\"ExportedDocuments\" " +
                                   "d  WHERE d.\"FromId\"=:FromId LIMIT 1;";
                return connection.QueryFirstOrDefault< ExportedDocument>(sql, parameters);
            }
        }

        public List<ExportedUser> GetUsers(List<long> userIds)
        {
            // An empty list returns early, because an IN clause with nothing inside it is not
            // valid SQL.
            if (!userIds.Any())
                return new List<ExportedUser>(0);
            // Each long id is formatted with ToString before ToInJoin builds the text placed
            // inside IN.
            var strIds = userIds.ToInJoin(x =>
            {
                return x.ToString();
            });

            var query = "SELECT \"FromId\" ,\"ToId\",\"TenantId\""+
                        " FROM public.\"ExportedUsers\" d "+
                        $" WHERE d.\"ToId\" IN ({strIds})";
            using (var connection = GetConnection())
            {
                return connection.Query<ExportedUser>(query).ToList();
            }

        }

        public ExportedUser GetSingleUsers(int customerId)
        {
            // Matches exported users whose ToId belongs to any user of the given customer; with no
            // ORDER BY, this query does not fix which match comes back first when there are
            // several.
            const string sql = "SELECT \"FromId\" ,\"ToId\",\"TenantId\""+
                               " FROM public.\"ExportedUsers\" d  "+
                               " WHERE d.\"ToId\" IN "+
                               "     (SELECT \"Id\" FROM public.\"Users\" u WHERE u.\"CustomerId\"=:CustomerId)";
            using (var connection = GetConnection())
            {
                return connection.Query<ExportedUser>(sql, new { CustomerId = customerId }).FirstOrDefault();
            }
        }

        public void DeleteByFromId(long id)
        {
            const string sql = @"DELETE FROM public.""ExportedDocuments""  WHERE  ""FromId""=:FromId;";
            using (var connection = GetConnection())
            {
                connection.Execute(sql, new { FromId = id }, commandType: CommandType.Text);
            }

        }
    }
}
