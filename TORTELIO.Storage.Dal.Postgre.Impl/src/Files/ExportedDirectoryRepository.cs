/*
 * Maps source directory ids to target ids in the ExportedDirectories table through Dapper, opening
 * a connection from RepositoryBase on each call. Save records only FromId values not yet stored,
 * GetByFromId reads one mapping back and DeleteByFrom removes it, so a mapping must be deleted
 * before a new ToId can replace it.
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
    public sealed class ExportedDirectoryRepository: RepositoryBase,IExportedDirectoryRepository
    {
        public ExportedDirectoryRepository(IConnectionProvider connectionProvider) : base(connectionProvider, ConstsRepositories.R7StorageServerConnection)
        {

        }

        public void Save(List<ExportedDocument> items)
        {

            // The NOT EXISTS guard turns the insert into a no-op when FromId is already stored, so
            // a repeated FromId keeps its first ToId.
            const string sql = @"INSERT INTO public.""ExportedDirectories"" (""FromId"" ,""ToId"")  SELECT  :FromId ,:ToId WHERE Not exists(SELECT ""FromId"" FROM public.""ExportedDirectories"" d  WHERE d.""FromId""=:FromId);";

            using (var connection = GetConnection())
            {
                // Each item runs as its own statement on the shared connection, and an empty list
                // does nothing.
                foreach (var item in items)
                {
                    var parameters = new {FromId = item.FromId, ToId = item.ToId};
                    connection.Execute(sql, parameters, commandType: CommandType.Text);

                }
            }
        }

        public ExportedDocument GetByFromId(long id)
        {
            const string sql = @"SELECT ""ToId"",""FromId"" FROM public.""ExportedDirectories"" d " +
                               @" WHERE d.""FromId""=:FromId;";
            using (var connection = GetConnection())
            {
                var parameters = new DynamicParameters();
                parameters.Add(":FromId", id);
                // Returns the first matching row, or default when the id has no mapping.
                return connection.Query<ExportedDocument>(sql, parameters, commandType: CommandType.Text).FirstOrDefault();
            }
        }

        public void DeleteByFrom(long id)
        {
            const string sql = @"DELETE FROM public.""ExportedDirectories""  WHERE  ""FromId""=:FromId;";
            using (var connection = GetConnection())
            {
               connection.Execute(sql, new { FromId = id }, commandType: CommandType.Text);
            }
        }
    }
}
