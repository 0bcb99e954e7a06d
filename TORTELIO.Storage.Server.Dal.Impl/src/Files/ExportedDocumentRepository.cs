/*
 * Keeps two id maps with Dapper: user mappings in ExportedUsers (FromId, ToId, TenantId) and
 * document mappings in ExportedDocuments (FromId, ToId). Both Save overloads insert a row only
 * when its FromId is not yet stored, so the first mapping for a FromId stays. The single-row
 * lookups return null when nothing matches and GetUsers returns an empty list, while
 * DeleteByFromId clears document mappings only.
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
public sealed class ExportedDocumentRepository: RepositoryBase,IExportedDocumentRepository
{
		public 	ExportedDocumentRepository () : base (ConstsRepositories.R7StorageServerConnection)
		{
			
		}
		public void Save (string fromUserId, long toId, int tenant)
		{
			using (var connection = GetConnection ()) {
				var data = new {
					FromId = fromUserId,
					ToId=toId,
					Tenant=tenant
				};

				// The NOT EXISTS guard checks FromId alone, so a user already mapped is skipped
				// even when the new call passes another tenant or ToId.
				connection.Execute (@"INSERT INTO  [dbo].[ExportedUsers]
				   ([FromId]
				   ,[ToId],[TenantId]) 
			 SELECT
				   @FromId
				   ,@ToId,@Tenant WHERE Not exists(SELECT [FromId] FROM  [dbo].[ExportedUsers] d 
											WHERE d.[FromId]=@FromId);", data, commandType: CommandType.Text);
			}
		}
		public void Save (List<ExportedDocument> items)
		{
			var query = @"INSERT INTO [dbo].[ExportedDocuments]
				   ([FromId]
				   ,[ToId]) 
			 SELECT
				   @FromId
				   ,@ToId WHERE Not exists(SELECT [FromId] FROM [dbo].[ExportedDocuments] d 
											WHERE d.[FromId]=@FromId);";

			using (var connection = GetConnection()) {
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
			var query = "SELECT [ToId],[FromId] FROM [dbo].[ExportedDocuments] d " +
					" WHERE d.[FromId]=@FromId;";

			using (var connection = GetConnection ()) {
				return connection.Query<ExportedDocument> (query, new {
					FromId = id
				}, commandType: CommandType.Text).FirstOrDefault ();
			}
		}
		
		public List<ExportedUser> GetUsers (List<long> userIds)
		{
			// An empty list returns early because an IN () clause with no values is not valid SQL.
			if(!userIds.Any())
			{
				return new List<ExportedUser>();
			}

			// Ids are joined into the IN list, e.g. [3, 7] gives IN (3,7); ids with no mapping are
			// simply absent from the result.
			var query = $"SELECT [FromId] ,[ToId],[TenantId] FROM [dbo].[ExportedUsers] d " +
					" WHERE d.[FromId] IN ("+string.Join(",",userIds)+")";

			using (var connection = GetConnection ()) {
				return connection.Query<ExportedUser> (query).ToList();
			}
		}

		public ExportedUser GetSingleUsers(int customerId)
		{
			// Matches user mappings whose ToId is the Id of a Users row with this CustomerId; when
			// several rows match, only the first one returned is kept.
			var query = $"SELECT [FromId] ,[ToId],[TenantId] FROM [dbo].[ExportedUsers] d " +
					" WHERE d.[ToId] IN (SELECT [Id] FROM [dbo].[Users] u WHERE u.[CustomerId]="+customerId+")";

			using (var connection = GetConnection()) {
				return connection.Query<ExportedUser>(query).FirstOrDefault();
			}
		}

		public void DeleteByFromId (long id)
		{
			var query = "DELETE FROM [dbo].[ExportedDocuments] " +
					" WHERE  [FromId]=@FromId;";

			using (var connection = GetConnection ()) {
				connection.Execute(query, new {
					FromId = id
				}, commandType: CommandType.Text);
			}
		}
    }
}
