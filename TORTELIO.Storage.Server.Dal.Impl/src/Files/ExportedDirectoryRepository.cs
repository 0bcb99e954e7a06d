/*
 * Stores mappings from a source directory id (FromId) to a target id (ToId) in the
 * ExportedDirectories table with Dapper. Save writes at most one row per FromId, GetByFromId reads
 * it back, and DeleteByFrom removes it, so a FromId needs a delete before it can take a new ToId.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Dapper;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Dal.Files;

namespace TORTELIO.Storage.Server.Dal.Impl.Files
{
    public sealed class ExportedDirectoryRepository: RepositoryBase, IExportedDirectoryRepository
    {
        public  ExportedDirectoryRepository () : base (ConstsRepositories.R7StorageServerConnection)
        {
            
        }
		
		public void Save (List<ExportedDocument> items)
		{
			// The INSERT ... SELECT WHERE NOT EXISTS form skips an item whose FromId already has a
			// row, so a repeat save keeps the first ToId rather than failing or overwriting.
			var query = @"INSERT INTO [dbo].[ExportedDirectories]
				   ([FromId]
				   ,[ToId]) 
			 SELECT
				   @FromId
				   ,@ToId WHERE Not exists(SELECT [FromId] FROM [dbo].[ExportedDirectories] d 
											WHERE d.[FromId]=@FromId);";

			using (var connection = GetConnection()) {
				// Each item runs as its own statement with no transaction; an empty list writes
				// nothing.
				foreach (var item in items) {
					var data = new {
						FromId = item.FromId,
						ToId = item.ToId
					};

					connection.Execute (query, data, commandType: CommandType.Text);
				}
			}
		}

		public ExportedDocument GetByFromId (long id)
		{
			var query = "SELECT [ToId],[FromId] FROM [dbo].[ExportedDirectories] d " +
					" WHERE d.[FromId]=@FromId;";

			using (var connection = GetConnection ()) {
				return connection.Query<ExportedDocument> (query, new {
					FromId = id
				}, commandType: CommandType.Text).FirstOrDefault ();
			}
		}
		
		public void DeleteByFrom (long id)
		{
			var query = "DELETE FROM [dbo].[ExportedDirectories] "+
					" WHERE [FromId]=@FromId;";

			using (var connection = GetConnection ()) {
				connection.Execute(query, new {
					FromId = id
				}, commandType: CommandType.Text);
			}
		}
		
    }
}
