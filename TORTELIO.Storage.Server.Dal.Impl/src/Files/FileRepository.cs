/*
 * Reads and writes rows of the Files table with Dapper. Get and Count both build their filters
 * with GetConditions, so a listing page and its total apply the same owner, id and text
 * conditions; Get adds paging and sorting, and both read WITH(nolock). Save and Update go through
 * UpdateInternal, which inserts when the entity's Id is 0 and writes the new identity back into
 * the entity, otherwise updates by Id. Other methods change owner or directory, delete by id, or
 * fetch the files linked to a document through DocumentVersions.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Dapper;

using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Dal.Files;
using TORTELIO.Storage.Server.Dal.Files.Entities;

namespace TORTELIO.Storage.Server.Dal.Impl.Files
{
	public sealed class FileRepository : RepositoryBase, IFileRepository
	{
		public FileRepository () : base (ConstsRepositories.R7StorageServerConnection)
		{
			
		}
		/// <summary>
		/// The ids are written into the SQL text, e.g. [5, 9] yields WHERE [Id] IN (5,9); the list
		/// must hold at least one id, since IN () is rejected by SQL Server.
		/// </summary>
		public void UpdateOwners (List<long> ids, long userId)
		{
			var query = "UPDATE [dbo].[Files] SET [OwnerId]=@userId"
						+ "	  WHERE [Id] IN (" + string.Join (",", ids) + ");";

			var data = new {
				userId = userId
			};

			using (var connection = GetConnection ()) {
				connection.Execute (query, data, commandType: CommandType.Text);
			}
		}

		public List<FileEntity> Get (ListOptions options)
		{
			var condtions = GetConditions (options, out var param);
			var top = string.Empty;
			var offset = string.Empty;
			// Offset 0 uses TOP (@limit); any other offset uses OFFSET ... FETCH, which needs the
			// ORDER BY appended below. E.g. Offset 20 with Count 10 returns rows 21 to 30 of the
			// sorted list.
			if (options.Offset == 0) {
				top = " TOP (@limit)";
			} else {
				offset = " OFFSET @offset ROWS FETCH FIRST @limit ROWS ONLY";
			}

			// Descending is the default; only a SortOrder equal to SortMode.Asc switches to
			// ascending.
			var order = "DESC";
			if (options.SortOrder != null) {
				if (options.SortOrder == (int)SortMode.Asc) {
					order = "ASC";
				}
			}

			var join = string.Empty;
			var sortField = "f.[Id]";
			if (!string.IsNullOrEmpty(options.SortField)) {
				// Enum.Parse is case-sensitive here and throws when SortField is not a
				// DocumentSortField name; a parsed value without a case below keeps the f.[Id]
				// sort.
				var field = (DocumentSortField)Enum.Parse(typeof(DocumentSortField), options.SortField);

                switch (field)
                {
                    case DocumentSortField.OwnerName:
						// Sorting by owner name needs the owner's contact row; the LEFT JOINs keep
						// files whose owner or contact is missing, with a null FullName that sorts
						// first when ascending.
						join = " LEFT JOIN [dbo].[Users] u " +
								" on u.[Id]=f.[OwnerId] " +
								" LEFT JOIN [dbo].[Contacts] c   " +
								" on c.[Id]=u.[ContactId] ";
						sortField = "c.[FullName]";
                        break;
                    // DateModified and DateCreated both sort on the same f.[Timestamp] column.
                    case DocumentSortField.DateModified:
						sortField = "f.[Timestamp]";

                        break;
                    case DocumentSortField.DateCreated:
						sortField = "f.[Timestamp]";
                        break;
                    case DocumentSortField.Id:
						sortField = "f.[Id]";
                        break;
                    case DocumentSortField.Title:
						sortField = "f.[Name]";
                        break;
                    case DocumentSortField.Size:
                        sortField = "f.[Size]";
                        break;
                    case DocumentSortField.Ext:
                        sortField = "f.[MimeType]";
                        break;
                }
			}

			// The conditions refer to Files columns through the f alias or without one; unaliased
			// ones stay unambiguous only while joined tables have no columns of the same name.
			var where = SqlHelper.GetWhere (condtions, " AND ");

			// TOP sits right after SELECT and the OFFSET clause after ORDER BY, the only places
			// each is allowed.
			var query = @"SELECT" + top + @"  f.[Id]
				  ,f.[Name]
				  ,f.[Status]
				  ,f.[MimeType]
				  ,f.[Json]
				  ,f.[Size]
				  ,f.[Description]
				  ,f.[OwnerId]
				  ,f.[ExternalId]
				  ,f.[Timestamp]
				  ,f.[AccessModifier],f.[DirectoryId]
			  FROM [dbo].[Files] f WITH(nolock) " + join + " " + where +
				" ORDER BY " + sortField +" "+order+ " " + offset;

			using (var connection = GetConnection ()) {
				return connection.Query<FileEntity> (query, param, commandType: CommandType.Text).ToList ();
			}
		}

		static List<string> GetConditions (ListOptions options, out DynamicParameters param)
		{
			var conditions = new List<string> ();
			param = new DynamicParameters ();
			param.Add ("@offset", options.Offset);
			param.Add ("@limit", options.Count);

			if(options.User != null)
			{
				// Limits results to files the user owns that are in no directory; the user id is
				// written into the SQL text.
				conditions.Add(string.Format("[OwnerId] = {0} AND [DirectoryId] is null",options.User.Id));
			}

			if (options.Ids != null && options.Ids.Count > 0) {
				var ids = string.Join (",", options.Ids);
				conditions.Add ("f.[Id] IN (" + ids + ")");
			}

			if (!string.IsNullOrWhiteSpace (options.Query)) {
				// The search text is wrapped in %, e.g. report becomes %report%, so it matches
				// anywhere in Name or Description; any LIKE wildcards in the text still act as
				// wildcards.
				param.Add ("@query", $"%{options.Query}%");
				conditions.Add ("(f.[Name] LIKE @query OR f.[Description] LIKE @query)");
			}

			return conditions;
		}
		/// <summary>
		/// Uses the same conditions as Get but no paging or sorting, so it gives the total behind a
		/// page.
		/// </summary>
		public long Count (ListOptions options)
		{
			var condtions = GetConditions (options, out var param);
			var query = "SELECT COUNT([f].[Id]) FROM [dbo].[Files] AS [f] WITH(nolock) " +
						SqlHelper.GetWhere (condtions, " AND ");

			using (var connection = GetConnection ()) {
				return connection.Query<long> (query, param, commandType: CommandType.Text).First ();
			}
		}


		/// <summary>
		/// All items share one connection and run one statement at a time without a transaction;
		/// new items come back with their Id filled in.
		/// </summary>
		public List<FileEntity> Save (List<FileEntity> items)
		{
			using (var connection = GetConnection ()) {
				foreach (var item in items) {
					UpdateInternal (item, connection);
				}
			}

			return items;
		}
	     public void UpdateDirectory(long id, long directoryId)
		{
			var query = @"UPDATE [dbo].[Files]
						   SET [DirectoryId]=@DirectoryId"
						+ "	  WHERE [Id]=@Id;";

			var args = new
			{
				Id = id,
				DirectoryId = directoryId, 
			};

			using (var connection = GetConnection())
			{
				connection.Execute(query, args, commandType: CommandType.Text);
			}
		}
		/// <summary>
		/// Chooses insert or update from entity.Id, where 0 marks a new row.
		/// </summary>
		static void UpdateInternal (FileEntity entity, IDbConnection connection)
		{
			var insertQuery = @"INSERT INTO [dbo].[Files]
						   ([Name]
						   ,[Status]
						   ,[MimeType]
						   ,[Json]
						   ,[Size]
						   ,[Description]
						   ,[OwnerId]
						   ,[ExternalId]
						   ,[DirectoryId]
						   ,[AccessModifier])
					 VALUES
						   (@Name
						   ,@Status
						   ,@MimeType
						   ,@Json
						   ,@Size
						   ,@Description
						   ,@OwnerId
						   ,@ExternalId		
						   ,@DirectoryId
						   ,@AccessModifier);
			        select @@identity;";
			 		
			var updateQuery = @"UPDATE [dbo].[Files]
						   SET [Name]=@Name
						   ,[Status]=@Status
						   ,[MimeType]=@MimeType
						   ,[Json]=@Json
						   ,[Size]=@Size
						   ,[Description]=@Description
						   ,[OwnerId]=@OwnerId
						   ,[ExternalId]=@ExternalId,[DirectoryId]=@DirectoryId	   
						   ,[AccessModifier]=@AccessModifier WHERE [Id]=@Id;";
			// A null or empty Json is stored as {} so the column always gets JSON text; Timestamp
			// is not among the written columns.
			var args = new
			{
				Id = entity.Id,
				Status = entity.Status,
				MimeType = entity.MimeType,
				Name = entity.Name,
				ExternalId = entity.ExternalId,
				Json = string.IsNullOrEmpty(entity.Json) ? "{}" : entity.Json,
				Size = entity.Size,
				Description = entity.Description,
				OwnerId = entity.OwnerId,
				AccessModifier = entity.AccessModifier,
				DirectoryId = entity.DirectoryId
			};
			if (entity.Id == 0)
			{
				// The trailing select @@identity returns the identity last generated on this
				// connection, read as long and stored back on the entity.
				entity.Id = connection.ExecuteScalar<long>(insertQuery, args, commandType: CommandType.Text);
			}
			else
			{
				connection.Execute(updateQuery, args, commandType: CommandType.Text);
			}
		}
		public void Update(FileEntity item)
		{
			using (var connection = GetConnection())
			    UpdateInternal(item, connection);
        }

		public FileEntity Get(long id)
		{
			var query = @"SELECT [Id]
				  ,[Name]
				  ,[Status]
				  ,[MimeType]
				  ,[Json]
				  ,[Size]
				  ,[Description]
				  ,[OwnerId]
				  ,[ExternalId]
				  ,[Timestamp]
				  ,[AccessModifier],[DirectoryId]
			  FROM [dbo].[Files] with(nolock) where [Id]=@id";

			using (var connection = GetConnection ()) {
				return connection.Query<FileEntity> (query,new {id=id}, commandType: CommandType.Text).FirstOrDefault();
			}
		}
		/// <summary>
		/// Returns true only when a row was deleted; sessionContext is not used by the query.
		/// </summary>
		public bool Delete (long fileId, ISessionContext sessionContext = null)
		{

			var query = @"DELETE FROM [dbo].[Files] WHERE [Id]=@id";

			using (var connection = GetConnection ()) {
				return connection.Execute (query, new { id = fileId }, commandType: CommandType.Text) > 0;
			}
		}
		/// <summary>
		/// Returns one entry per DocumentVersions row of the document, so a file linked by several
		/// versions appears more than once; an unknown document gives an empty list.
		/// </summary>
		public IEnumerable<FileEntity> GetByDocument(long documentId)
		{
			var query = @"	SELECT f.[Id],f.[Name],f.[Status],f.[MimeType],f.[Json],f.[Size],f.[Description],f.[OwnerId],f.[ExternalId],f.[Timestamp],f.[AccessModifier],f.[DirectoryId]
							FROM [dbo].[DocumentVersions] dv
							JOIN [dbo].[Files] f ON f.Id = dv.FileId
							WHERE dv.DocumentId = @docId";

			using (var connection = GetConnection())
			{
				return connection.Query<FileEntity>(query, new { docId = documentId }, commandType: CommandType.Text).ToList();
			}
		}

	}
}
