/*
 * Stores and queries document rows in SQL Server through Dapper. Each public method opens its own
 * connection from RepositoryBase, runs one command or a small batch, and maps the rows onto
 * contract models. No state is kept between calls. A document is identified inside its directory
 * by a SHA-1 hash of "directoryId_name", and that hash drives duplicate-free inserts in Save and
 * name lookups in GetIdByName. Get and Count build WHERE clauses from a GetDocument request by
 * collecting condition strings, joining them with AND or OR, and adding parameters to a
 * DynamicParameters bag.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Entities;
using TORTELIO.Storage.Server.Dal.Files;
using TORTELIO.Storage.Server.Dal.Files.Entities;
using StringHelper = TORTELIO.Storage.Server.Common.StringHelper;

namespace TORTELIO.Storage.Server.Dal.Impl.Files
{
	/// <summary>
	/// Document repository over the Documents, DocumentVersions and Files tables, plus the read,
	/// favorite and access-right tables joined for per-user views.
	/// </summary>
	public sealed class DocumentRepository : RepositoryBase, IDocumentRepository
	{
		/// <summary>
		/// Passes the connection-name constant to RepositoryBase, and GetConnection uses it on
		/// every call.
		/// </summary>
		public DocumentRepository () : base (ConstsRepositories.R7StorageServerConnection)
		{
		}

		/// <summary>
		/// Inserts items whose Id is 0 and updates all others, writing the resulting Id back into
		/// each item. The same list instance is returned, so callers see the changes in place.
		/// </summary>
		public List<DocumentInfo> Save(List<DocumentInfo> items)
		{
			// The insert runs only when no row with the same Hash and DirectoryId exists, and the
			// trailing SELECT returns that row's Id either way. Saving a duplicate therefore
			// returns the existing document's Id instead of creating a second row.
			var saveCommand = @"INSERT INTO [dbo].[Documents]
				   ([FileId]
				   ,[Name],[Hash]
				   ,[DirectoryId]				   
				   ,[Date]
				   ,[Description]
				   ,[Status]
				   ,[Type]
				   ,[OriginalFileId]
				   ,[PreviewFileId],[OfflineFileId],[OwnerId])
			 SELECT 
				   @FileId
				   ,@Name,@Hash
				   ,@DirectoryId				   
				   ,@Date
				   ,@Description
				   ,@Status
				   ,@Type
				   ,@OriginalFileId
				   ,@PreviewFileId
                   ,@OfflineFileId,@OwnerId
                    WHERE Not exists(SELECT top 1 1 FROM [dbo].[Documents] d with(nolock) WHERE d.Hash=@Hash AND [DirectoryId]=@DirectoryId);
                    SELECT top 1 Id FROM [dbo].[Documents] d with(nolock) WHERE  d.Hash=@Hash AND [DirectoryId]=@DirectoryId";


			// The update rewrites every column and stamps Timestamp with the server UTC time. Hash
			// is written too, so a rename keeps the lookup key only if the caller also changes
			// Hash or clears it first.
			var updateCommand = @"UPDATE [dbo].[Documents]
					   SET [FileId] = @FileId
						  ,[Name] = @Name,[Hash]=@Hash
						  ,[DirectoryId] = @DirectoryId						  
						  ,[Timestamp] = GETUTCDATE()
						  ,[Description] = @Description
						  ,[Status] = @Status
						  ,[Type] = @Type
						  ,[OriginalFileId]=@OriginalFileId
						  ,[PreviewFileId]=@PreviewFileId,[OfflineFileId]=@OfflineFileId,[OwnerId]=@OwnerId
					  WHERE [Id]=@Id";

			// One connection serves the whole loop, and each item runs as its own command.
			using (var db = GetConnection())
			{
				foreach (var item in items)
				{
					var name = item.Name;

					var dirId = item.DirectoryId;

					// A missing Hash is derived from the directory and name. For example,
					// directory 5 and name "a.pdf" hash the text "5_a.pdf". This matches the key
					// GetIdByName computes.
					if (string.IsNullOrEmpty(item.Hash))
					{
						item.Hash = GetItemHash(dirId, name);
					}

					// OriginalFileId falls back to FileId, so a new document with no explicit
					// original points at its current file.
					var parameters = new
					{
						Id = item.Id,
						Hash = item.Hash,
						Description = item.Description,
						Name = name,
						FileId = item.FileId,
						Date = item.Date,
						DirectoryId = dirId,
						Status = item.Status,
						Type = (int)item.Type,
						OriginalFileId = item.OriginalFileId ?? item.FileId,
						PreviewFileId = item.PreviewFileId,
						OfflineFileId = item.OfflineFileId,
						OwnerId = item.OwnerId
					};
					// For Id 0, ExecuteScalar reads the Id from the trailing SELECT of the insert
					// batch.
					if (item.Id == 0)
					{
						item.Id = db.ExecuteScalar<long>(saveCommand, parameters, commandType: CommandType.Text);
					}
					else
					{
						db.Execute(updateCommand, parameters, commandType: CommandType.Text);
					}
				}
			}
			return items;
		}
		
		static string GetItemHash(long itemDirectoryId,string name)
		{
			return StringHelper.GetSha1Hash($"{itemDirectoryId}_{name}");
		}

		/// <summary>
		/// Single-id form of the list overload; it returns null when the document does not exist.
		/// </summary>
		public DocumentInfo GetUserReads(long userId, long id)
		{
			return GetUserReads(userId, new List<long>() { id }).FirstOrDefault();
		}
		public List<DocumentInfo> GetUserReads(long userId, IEnumerable<long> ids)
		{
			// Returns an empty list for empty input without touching the database.
			if (!ids.Any())
			{
				return new List<DocumentInfo>(0);
			}

            // Favorite and Read carry the Id of the user's UserFavorites or UserReads row, or null
            // when there is none, because both are LEFT JOINs filtered by @userId and the document
            // entity type. Dapper expands "IN @ids" into one parameter per id.
            var command = @"SELECT doc.[Id]
						  ,doc.[FileId],doc.[Hash]
						  ,doc.[Name]
						  ,doc.[DirectoryId]
						  ,doc.[Timestamp]
						  ,doc.[Date]
						  ,doc.[Description]
						  ,doc.[Status]
						  ,doc.[Type]
						  ,doc.[OriginalFileId]
						  ,doc.[PreviewFileId], doc.[OfflineFileId]
						  ,uf.Id as Favorite
						  ,ur.Id as [Read]
						  ,f.Size as [Size], doc.[OwnerId]
						  ,f.[MimeType] as [MimeType]
						  ,[of].[MimeType] as [OriginalMimeType]
					  FROM [dbo].[Documents] doc WITH(nolock) 
					  LEFT JOIN [dbo].[Files] f WITH(nolock) ON f.Id=doc.FileId
				      LEFT JOIN [dbo].[UserFavorites] uf WITH(nolock)
				          ON uf.[EntityId] = doc.[Id] AND uf.[Type] = @type AND uf.[UserId] = @userId
					  LEFT JOIN [dbo].[Files] [of] WITH(nolock)
					      ON [of].Id=doc.[OriginalFileId]
					  LEFT JOIN [dbo].[UserReads] ur WITH(nolock) 
					      ON ur.[EntityId] = doc.[Id] AND ur.[Type] = @type AND ur.[UserId] = @userId
					  WHERE doc.[Id] IN @ids";
			using (var db = GetConnection())
			{
				return db.Query<DocumentInfo>(
					command,
					new 
					{
						userId,
						type = (int)EntityTypes.Document,
						ids
					}, 
					commandType: CommandType.Text
				).ToList();
			}
		}

		/// <summary>
		/// Builds one paged, sorted SELECT from the request. Conditions go into `where` (joined
		/// with AND), `dirConditionsPart` (OR among directory selectors) and `accessRightParts` (OR
		/// among access rules). Each group is added to `where` as a single parenthesised term.
		/// </summary>
		public List<DocumentInfo> Get(GetDocument request)
		{
			var where = new List<string>();
			string top = string.Empty;
			// With no paging values, the query starts at row 0 and takes up to 1000 rows.
			long offset = request.Offset ?? 0;
			long size = request.Size ?? 1000;
			string fetchPart = string.Empty;
			var accessRightParts = new List<string>();
			if (request.User != null)
			{
				// Non-admins, and anyone searching with Like, get an owner condition. It is ORed
				// with the shared-access conditions below, so access comes from owning the
				// document or from a granted right.
				if (!request.User.IsAdmin() || !string.IsNullOrEmpty(request.Like))
				{
					accessRightParts.Add("entity.OwnerId=@userId");
				}
				var bpDoc = SqlHelper.GetConditionAccessRightsExists(request, EntityTypes.Document);
				var dpDir = SqlHelper.GetConditionAccessRightsExists(request, EntityTypes.Directory, "entity.[DirectoryId]");
				if (!string.IsNullOrEmpty(bpDoc))
				{
					accessRightParts.Add(bpDoc);
				}
				if (!string.IsNullOrEmpty(bpDoc))
				{
					accessRightParts.Add(dpDir);
				}
			}

			// With no SortField, rows are ordered by Date descending. Only an explicit Asc value
			// flips the direction.
			var f = "entity.[Date]";
			var sortOrder = "DESC";
			if (request.SortOrder != null)
			{
				if (request.SortOrder == (int)SortDirection.Asc)
				{
					sortOrder = "ASC";
				}
			}
			var sortpart = string.Empty;
			
            if (!string.IsNullOrEmpty(request.SortField))
			{
				// Enum.Parse throws ArgumentException for a name that is not a DocumentSortField
				// member, so SortField must match a member name exactly.
				switch ((DocumentSortField)Enum.Parse(typeof(DocumentSortField), request.SortField))
				{
					case DocumentSortField.Owner:
						// Sorting by owner needs the Users and Contacts joins, which are inserted
						// into the FROM clause through sortpart so that c.[FullName] is in scope.
						sortpart = " LEFT JOIN [dbo].[Users] [u] with(nolock)  on [u].Id=entity.[OwnerId] "
							+ " LEFT JOIN [dbo].[Contacts] [c] with(nolock)  on [c].Id=u.[ContactId] ";
						f = "c.[FullName]";
						break;
					case DocumentSortField.Date:
						f = "entity.[Date]";
						break;
					case DocumentSortField.Timestamp:
						f = "entity.[Timestamp]";
						break;
					case DocumentSortField.Id:
						f = "entity.[Id]";
						break;
					case DocumentSortField.Name:
						f = "entity.[Name]";
						break;
					case DocumentSortField.Size:
						// Size and MimeType sort on the joined Files row. Documents whose file
						// fails the AccessModifier join condition have null values there.
						f = "f.[Size]";
						break;
					case DocumentSortField.MimeType:
						f = "f.[MimeType]";
						break;
				}
			}
		
			// The first page uses TOP, and later pages use OFFSET/FETCH after the ORDER BY. For
			// example, Offset 20 and Size 10 give " OFFSET 20 ROWS FETCH NEXT 10 ROWS ONLY".
			if (offset == 0)
			{
				top = $" TOP({size})";
			}
			else
			{
				fetchPart = $" OFFSET {offset} ROWS FETCH NEXT {size} ROWS ONLY";
			}
			// The doubled braces leave a literal {0} in the text after interpolation, and
			// string.Format fills it with the WHERE clause at the end. The Files join only matches
			// files whose AccessModifier is at most @accessModifier.
			var command = $@"SELECT {top} entity.[Id]
						  ,entity.[FileId],entity.[Hash]
						  ,entity.[Name]
						  ,entity.[DirectoryId]
						  ,entity.[Timestamp]
						  ,entity.[Date]
						  ,entity.[Description]
						  ,entity.[Status]
						  ,entity.[Type]
						  ,entity.[OriginalFileId]
						  ,entity.[PreviewFileId], entity.[OfflineFileId],entity.[OwnerId]
					      ,uf.Id AS Favorite
						  ,ur.Id AS [Read]
						  ,f.Size AS [Size]
						  ,f.[MimeType] AS [MimeType]
						  ,[of].[MimeType] as [OriginalMimeType]
						FROM [dbo].[Documents] entity with(nolock) LEFT JOIN [dbo].[Files] f with(nolock) ON f.Id = entity.FileId AND (f.[AccessModifier] <= @accessModifier) LEFT JOIN [dbo].[UserFavorites] uf with(nolock) ON uf.EntityId = entity.Id AND uf.Type = @type and uf.UserId=@userId
						LEFT JOIN [dbo].[UserReads] ur with(nolock) ON ur.EntityId = entity.Id AND ur.Type = @type AND ur.UserId = @userId
					    LEFT JOIN [dbo].[Files] [of] with(nolock)  on [of].Id=entity.[OriginalFileId]{sortpart}{{0}} ORDER BY {f} {sortOrder} {fetchPart}";

			var dp = new DynamicParameters();
			dp.Add("@type", (int)EntityTypes.Document);
			// @userId is always bound, null when there is no user, because the Favorite and Read
			// joins reference it in every query.
			dp.Add(@"@userId", request?.User?.Id);
			// A document matches if any of its current, original or preview file ids is among the
			// requested file ids.
			if (request.FileIds?.Length > 0)
			{
				var ids = string.Join(",", request.FileIds);
				where.Add($"(entity.[FileId] IN ({ids}) OR entity.[OriginalFileId] IN ({ids}) OR entity.[PreviewFileId] IN ({ids}))");
			}

			var dirConditionsPart = new List<string>();
			if (request.DirectoryType.HasValue)
			{
                // Each directory type adds one selector, and all selectors are ORed with
                // DirectoryIds and DirectoryId below. Combining a type with explicit directories
                // therefore widens the result rather than narrowing it.
                switch (request.DirectoryType.Value)
                {
                    case DirectoryType.Favorites:
                        dp.Add("@DocumentType", (int)EntityTypes.Document);
                        dirConditionsPart.Add("entity.[id] IN (SELECT uf.[EntityId] FROM [dbo].[UserFavorites] uf with(nolock) WHERE uf.[UserId]=@userId AND uf.[Type]=@DocumentType)");
                        break;

                    // Shared lists entities returned by the helper's subquery but excludes the
                    // user's own documents through a separate AND term. Without a user it adds
                    // nothing.
                    case DirectoryType.Shared:
                        if(request.User == null)
                            break;
                        var sharedPart = SqlHelper.GetSharedEntityIds(request.User, dp);
                        dirConditionsPart.Add($"(entity.[id] IN ({sharedPart}))");
                        where.Add($"entity.[OwnerId] <>@userId");
                        break;

                    case DirectoryType.Unread:
                        dp.Add("@DocumentType", (int)EntityTypes.Document);
                        dirConditionsPart.Add("entity.[id] IN (SELECT DISTINCT uf.[EntityId] FROM [dbo].[UserReads] uf with(nolock) WHERE uf.[UserId]=@userId AND uf.[Type]=@DocumentType)");
                        break;

                    // MyDocuments keeps the user's own documents that have been shared out: a user
                    // right held by someone else, any role right, or a shared link whose LifeTime
                    // is one of the listed values.
                    case DirectoryType.MyDocuments:
                        where.Add("entity.[OwnerId]=@userId");
                        var accessRightParrtUA = "EXISTS (SELECT TOP 1 1 FROM [dbo].[UserAccessRights] ua with(nolock) WHERE ua.[UserId]<>@userId AND ua.[EntityId]=entity.Id AND ua.[EntityType]=@type)";
                        var accessRightParrtRA = "EXISTS (SELECT TOP 1 1  FROM [dbo].[RoleAccessRights] ra with(nolock) WHERE ra.[EntityId]=entity.Id AND ra.[EntityType]=@type)";
                        var accessRightParrtSL = "EXISTS (SELECT TOP 1 1  FROM [dbo].[SharedLinks] sl with(nolock) WHERE sl.[EntityId]=entity.Id AND sl.[EntityType]=@type  AND sl.[LifeTime] IN(10,11))";
                        dirConditionsPart.Add($"({accessRightParrtUA} OR {accessRightParrtRA} OR {accessRightParrtSL})");
                        break;
                }
            }
			if(request.DirectoryIds?.Length>0)
			{
				var ppDirsIds = string.Join(",", request.DirectoryIds);
				dirConditionsPart.Add($"entity.[DirectoryId] IN ({ppDirsIds})");
			}
			

			if (request.DirectoryId != null)
			{
				dp.Add("@directoryId", request.DirectoryId);
				dirConditionsPart.Add("entity.[DirectoryId] = @directoryId");
			}

			// Directory selectors are ORed together and then ANDed with every other filter as one
			// parenthesised term.
			if (dirConditionsPart.FastAny())
			{
				where.Add($"({SqlHelper.JoinWhere(dirConditionsPart, " OR ")})");
			}

			dp.Add("@accessModifier", FileAccessModifier.Private);

			if (request.Id != null)
			{
				dp.Add("@id", request.Id);
				where.Add("entity.[id] = @id");
			}

			if (!string.IsNullOrEmpty(request.Like))
			{
				// Like is wrapped in % on both sides, so it matches anywhere in Name or
				// Description.
				dp.Add("@like", "%" + request.Like + "%");
				where.Add("(entity.[Name] Like @like OR entity.[Description] Like @like)");
			}

			if (!string.IsNullOrEmpty(request.Extension))
			{
				// The extension becomes a suffix pattern, so "pdf" matches names ending in ".pdf".
				dp.Add("@Extension", "%." + request.Extension);
				where.Add($"(entity.[Name] Like @Extension)");
			}

			if (accessRightParts.FastAny())
			{
				where.Add("(" + string.Join(" OR ", accessRightParts) + ")");
			}

			// Filtering on f.[MimeType] also drops documents whose file was excluded by the
			// AccessModifier join, because their MimeType is null.
			if (!string.IsNullOrEmpty(request.MimeType))
			{
				dp.Add("@MimeType", request.MimeType);
				where.Add("(f.[MimeType]=@MimeType)");
			}
			
			using (var db = GetConnection())
			{
				// GetWhere turns the collected conditions into the WHERE text, and string.Format
				// puts it where {0} sits, before ORDER BY.
				var whereCondition = SqlHelper.GetWhere(where, " AND ");
				var commandPart = string.Format(command, whereCondition);
				return db.Query<DocumentInfo>(commandPart, dp, commandType: CommandType.Text).ToList();
			}
		}
		/// <summary>
		/// Light lookup by document ids, with no per-user columns.
		/// </summary>
		public List<DocumentInfo> GetShort(List<long> ids)
		{
			var where = new List<string>(1);
			where.Add("doc.[Id] IN @ids");
			var p = new { ids = ids };
			return GetShortDocumentInfos(where, p);
		}
		/// <summary>
		/// Light lookup of every document in one directory.
		/// </summary>
		public List<DocumentInfo> GetShort(long directoryId)
		{
			var where = new List<string>(1);
			where.Add("doc.[DirectoryId]=@directoryId");
			var p = new { directoryId = directoryId };
			return GetShortDocumentInfos(where, p);
		}
		/// <summary>
		/// Looks up documents in one directory by hash. Hashes go in as a [dbo].[ListOfHash]
		/// table-valued parameter, and Distinct on the anonymous type drops repeated hash values
		/// first.
		/// </summary>
		public List<DocumentInfo> GetShort(List<string> hash, long directoryId)
		{
			List<string> where = new List<string>(1);
			where.Add("doc.directoryId=@directoryId AND doc.[Hash] IN (SELECT id FROM @ids)");
			var ids = hash.Select(x => new { Id = x }).Distinct().ToDataTable().AsTableValuedParameter("[dbo].[ListOfHash]");
			var p = new { directoryId = directoryId, ids = ids };
			return GetShortDocumentInfos(where, p);
		}
		/// <summary>
		/// Shared body of the GetShort overloads: selects document columns plus file Size and
		/// MimeType, with the caller's conditions ANDed and their parameters bound from p.
		/// </summary>
		private List<DocumentInfo> GetShortDocumentInfos(List<string> condition,Object p)
		{
			var command = @"SELECT doc.[Id]
						  ,doc.[FileId],doc.[Hash]
						  ,doc.[Name]
						  ,doc.[DirectoryId]
						  ,doc.[Timestamp]
						  ,doc.[Date]
						  ,doc.[Description]
						  ,doc.[Status]
						  ,doc.[Type]
						  ,doc.[OriginalFileId]
						  ,doc.[PreviewFileId], doc.[OfflineFileId],doc.[OwnerId] ,f.Size AS [Size]
						  ,f.[MimeType] AS [MimeType]
					  FROM [dbo].[Documents] doc WITH(nolock)
                        LEFT JOIN [dbo].[Files] f with(nolock) ON f.Id = doc.FileId
                        " + SqlHelper.GetWhere(condition, " AND ") + " ";
			using (var db = GetConnection())
			{
				return db.Query<DocumentInfo>(
					command,
					p,
					commandType: CommandType.Text
				).ToList();
			}
		}

		/// <summary>
		/// Returns one row per directory with the latest document Date, the number of visible
		/// documents, and how many of them predate the user's read mark for that directory.
		/// </summary>
		public List<DocumentDirectoryDetails> GetDetails(GetDocument request)
		{
			var where = new List<string>();
			// Only DirectoryIds narrows the result. The clause gets a leading "AND " so it can
			// follow the existing conditions wherever {0} appears, and it stays empty when no ids
			// are given.
			if (request.DirectoryIds?.Length > 0)
			{
				where.Add("[D].[DirectoryId] IN @directoryIds");
			}

			var whereString = string.Join(" AND ", where);
			if (!string.IsNullOrEmpty(whereString))
			{
				whereString = "AND " + whereString;
			}

			using (var db = GetConnection())
			{
				// {0} appears in all three CTE branches and in the outer WHERE, so the same
				// directory filter applies everywhere. Documents whose file has AccessModifier 0
				// are included for every user. Other documents come through the role-right and
				// user-right branches. UNION removes duplicate rows across the branches. Count is
				// the number of rows per directory, and ReadCount counts only rows whose document
				// Date is earlier than the user's read date of the directory.
				return db.Query<DocumentDirectoryDetails>(
					string.Format(@"
WITH UserRoleIds([RoleId])
    AS (
        SELECT [RoleId] FROM [dbo].[RoleUserRelations] WHERE [UserId] = @userId
    ),
    UserDocuments([Id], [DirectoryId], [Date], [AccessModifier])
    AS (
        SELECT [D].[Id], [D].[DirectoryId], [D].[Date], [F].[AccessModifier] FROM [dbo].[Documents] AS [D]
            LEFT JOIN [dbo].[Files] AS [F] ON [F].[Id] = [D].[FileId]
            INNER JOIN [dbo].[RoleAccessRights] AS [RAR] ON [RAR].[RoleId] IN (SELECT [RoleId] FROM [UserRoleIds]) AND [D].[Id] = [RAR].[EntityId] AND [RAR].[EntityType] = @entityType
            WHERE [F].[AccessModifier] <> 0 {0}
        UNION
        SELECT [D].[Id], [D].[DirectoryId], [D].[Date], [F].[AccessModifier] FROM [dbo].[Documents] AS [D]
            LEFT JOIN [dbo].[Files] AS [F] ON [F].[Id] = [D].[FileId]
            INNER JOIN [dbo].[UserAccessRights] AS [UAR] ON [UAR].[UserId] = @userId AND [UAR].[EntityId] = [D].[Id] AND [UAR].[EntityType] = @entityType
            WHERE [F].[AccessModifier] <> 0 {0}
        UNION
        SELECT [D].[Id], [D].[DirectoryId], [D].[Date], [F].[AccessModifier] FROM [dbo].[Documents] AS [D]
            LEFT JOIN [dbo].[Files] AS [F] ON [F].[Id] = [D].[FileId]
            WHERE [F].[AccessModifier] = 0 {0}
    )
SELECT
    [D].[DirectoryId] AS [Id],
    MAX ( [D].[Date] ) AS [MaxDocumentDate],
    COUNT ( 1 ) AS [Count],
    COUNT ( [DR].DirectoryId ) AS [ReadCount]
FROM [UserDocuments] AS [D] WITH ( nolock )
    LEFT JOIN [dbo].[DirectoryReads] AS [DR] WITH ( nolock ) ON [DR].DirectoryId = [D].[DirectoryId] AND [DR].UserId = @userId AND [D].[Date] < [DR].ReadDate
WHERE (1=1) {0}
GROUP BY [D].[DirectoryId]
			", whereString),
					new 
					{
						userId = request.User?.Id,
						entityType = EntityTypes.Document,
						request.DirectoryIds
					},
					commandType: CommandType.Text
				).ToList();
			}
		}
		/// <summary>
		/// Overwrites only the Type column of one document.
		/// </summary>
		public void ChangeType(long id, DocumentType type)
		{
			var command = "UPDATE [dbo].[Documents] SET [Type] = @Type "
				+ " WHERE [Id] = @Id";
			using (var db = GetConnection())
			{
				db.Execute(
					command,
					new { id=id,Type= (int)type },
					commandType: CommandType.Text
				);

			}
		}

		/// <summary>
		/// Maps file ids to the ids of documents that list them as versions. A document appears
		/// once per matching version row, and empty input returns an empty list without a query.
		/// </summary>
		public List<long> GetVersionsByFileIds(List<long>fileIds)
		{
			if (fileIds.FastAny() == false)
			{
				return new List<long>(0);
			}

			// The ids are written into the SQL text as a comma-separated IN list rather than bound
			// as parameters.
			var command = "SELECT "
				+" dv.[DocumentId] FROM [dbo].[DocumentVersions] dv with(nolock) WHERE dv.[FileId] IN ("
				+string.Join(",", fileIds)+")";

			using (var db = GetConnection())
			{
				return db.Query<long>(
						command,
						commandType: CommandType.Text,
						buffered: true
					)
					.ToList();
			}
		}

		/// <summary>
		/// Lists the version rows of a document. Date is the version file's Timestamp, and
		/// CurrentFileId lets callers tell which version is current.
		/// </summary>
		public List<DocumentVersion> GetVersions(long docId)
		{
			var command = "SELECT "
				+"dv.[DocumentId] AS [Id], dv.[FileId]"
				+", f.[Size], f.[Timestamp] as Date,f.[OwnerId]"
				+", d.[FileId] as CurrentFileId"
				+ " FROM [dbo].[DocumentVersions] dv with(nolock)"
				+ " INNER JOIN [dbo].[Documents] AS d "
				+ " ON d.[Id] = dv.[DocumentId]"
				+ " INNER JOIN [dbo].[Files] AS f "
				+ " ON f.[Id] = dv.[FileId]"
				+ "WHERE dv.[DocumentId]=@docId";

			using (var db = GetConnection())
			{
				return db.Query<DocumentVersion>(
						command,
						new
						{
							docId
						},
						commandType: CommandType.Text,
						buffered: true
					)
					.ToList();
			}
		}
		/// <summary>
		/// Records a file as a version of a document. The NOT EXISTS guard makes repeated calls
		/// with the same pair add no extra row.
		/// </summary>
		public void LinkVersion(long fileId,long docId)
		{
			var command= " \n                INSERT INTO [dbo].[DocumentVersions]"
				+"\n				   ([DocumentId],[FileId])"
				+"\n			    SELECT "
				+"\n				   @docId"
				+"\n				   ,@fileId"
				+"\n                WHERE Not Exists (SELECT TOP 1 1 FROM [dbo].[DocumentVersions] dv with(nolock) WHERE dv.[DocumentId]=@docId AND dv.[FileId]=@fileId)"
				+"\n            ";

			using (var db = GetConnection())
			{
				var r = db.ExecuteScalar(
					command,
					new
					{
						fileId,
						docId
					},
					commandType: CommandType.Text
				);

			}
		}
		/// <summary>
		/// Points the document's FileId at the given file. It does not add a DocumentVersions row;
		/// LinkVersion does that.
		/// </summary>
		public void ChangeVersion(long fileId,long docId)
		{
			var command = "UPDATE [dbo].[Documents] SET [FileId] = @fileId "
				+ " WHERE [Id] = @Id";
			using (var db = GetConnection())
			{
				var r = db.Execute(
					command,
					new
					{
						Id = docId,
						fileId = fileId
					},
					commandType: CommandType.Text
				);

			}
		}
		/// <summary>
		/// Counts documents per requested directory and, in the third column, documents changed
		/// after the owner's read mark on that directory.
		/// </summary>
		public List<Counters> GetCountGroup(GetDocument request)
		{
			var dp = new DynamicParameters();
			var where = new List<string>();
			dp.Add("@dirType", (int)EntityTypes.Directory);
			// DirectoryIds must be non-null because Select is called on it directly. The ids go in
			// as a [dbo].[BigintIdsTable] table-valued parameter, and each id yields one group.
			var ids = request.DirectoryIds.Select(x=>new {Id=x }).ToDataTable().AsTableValuedParameter("[dbo].[BigintIdsTable]");
			dp.Add("@ids", ids);
			if (request.OwnerId.HasValue)
			{
				dp.Add("@ownerId", request.OwnerId);
				where.Add("f.[OwnerId] = @ownerId");
			}
			else
			{
				// With no owner given, -1 is bound as the user id in the UserReads join.
				dp.Add("@ownerId",  -1);
			}
			dp.Add("@accessModifier", FileAccessModifier.Private);

			if (request.Id != null)
			{
				dp.Add("@id", request.Id);
				where.Add("entity.[Id] = @id");
			}

			if (!string.IsNullOrEmpty(request.Like))
			{
				dp.Add("@like", "%" + request.Like + "%");
				where.Add("(entity.[Name] LIKE @like OR entity.[Description] LIKE @like)");
			}

			using (var db = GetConnection())
			{
				// entity2 only matches documents whose Timestamp is later than the UserReads
				// Timestamp. When no read row exists, ur.[Timestamp] is null, so that comparison
				// never matches.
				var commandPart = string.Format(@"SELECT COUNT(entity.[Id]) as TotalCount,d.Id, COUNT(entity2.[Id])
							FROM @Ids d
                            LEFT JOIN [dbo].[Documents] entity WITH(nolock) ON entity.[DirectoryId] = d.Id
                            LEFT JOIN [dbo].[UserReads] ur WITH(nolock) ON ur.[EntityId] = d.Id AND ur.Type=@dirType AND ur.[UserId]=@ownerId 
                            LEFT JOIN [dbo].[Documents] entity2 WITH(nolock) ON entity2.[DirectoryId] = d.Id  AND entity2.[Timestamp]>ur.[Timestamp]
                    GROUP BY d.[Id]"
					);
				return db.Query<Counters>(commandPart, dp, commandType: CommandType.Text).ToList();
			}
		}

		/// <summary>
		/// Returns a total count for a request, using Get-style filters on directories, owner, id,
		/// Like and access rights.
		/// </summary>
		public long Count(GetDocument request)
		{
			var dp = new DynamicParameters();
			var accessRights = new List<string>();
			if (request.User != null)
			{
				// As in Get, the owner condition applies to non-admins and to Like searches.
				// @userId is bound here, only in this branch.
				if (!request.User.IsAdmin() || !string.IsNullOrEmpty(request.Like))
				{
					accessRights.Add("entity.OwnerId=@userId");
					dp.Add(@"@userId", request.User.Id);
				}
				var bpDoc = SqlHelper.GetConditionAccessRightsExists(request, EntityTypes.Document);
				var dpDir = SqlHelper.GetConditionAccessRightsExists(request, EntityTypes.Directory, "entity.[DirectoryId]");
				if (!string.IsNullOrEmpty(bpDoc))
				{
					accessRights.Add(bpDoc);
				}
				if (!string.IsNullOrEmpty(bpDoc))
				{
					accessRights.Add(dpDir);
				}
			}

			var where = new List<string>();
			using (var db = GetConnection())
			{
				if (request.DirectoryIds?.Length > 0)
				{
					var ids = string.Join(",", request.DirectoryIds);
					where.Add("entity.[DirectoryId] IN (" + ids + ")");
				}

				if (request.DirectoryId != null)
				{
					dp.Add("@directoryId", request.DirectoryId);
					where.Add("entity.[DirectoryId] = @directoryId");
				}

				// The owner filter tests the file's OwnerId through the Files join, not the
				// document's.
				if (request.OwnerId != null)
				{
					dp.Add("@ownerId", request.OwnerId);
					where.Add("f.[OwnerId] = @ownerId");
				}

				dp.Add("@accessModifier", FileAccessModifier.Private);

				if (request.Id != null)
				{
					dp.Add("@id", request.Id);
					where.Add("entity.[Id] = @id");
				}

				if (!string.IsNullOrEmpty(request.Like))
				{
					dp.Add("@like", "%" + request.Like + "%");
					where.Add("(entity.[Name] LIKE @like OR entity.[Description] LIKE @like)");
				}

				if (accessRights.FastAny())
				{
					where.Add("(" + string.Join(" OR ", accessRights) + ")");
				}

				var commandPart = string.Format(@"SELECT COUNT(entity.[Id]) 
							FROM [dbo].[Documents] entity WITH(nolock)
			             LEFT JOIN [dbo].[Files] f with(nolock) ON f.[Id] = entity.[FileId] AND (f.[AccessModifier] < @accessModifier)
                         
						{0}", SqlHelper.GetWhere(where, " AND "));

				// COUNT with no GROUP BY always yields exactly one row, so First does not throw.
				return db.Query<long>(commandPart, dp, commandType: CommandType.Text).First();
			}
		}

		/// <summary>
		/// Existence check built on GetIdByName.
		/// </summary>
		public bool IsExistsInDirectory(long directoryId,string fileName)
		{
			return GetIdByName(directoryId, fileName).HasValue;
		}

		/// <summary>
		/// Finds a document by the same directory-and-name hash that Save derives. Documents saved
		/// with a caller-supplied Hash that was built differently are not found by name.
		/// </summary>
		public long? GetIdByName(long directoryId,string fileName)
		{
			var hash = GetItemHash(directoryId, fileName);
			var validName = StringHelper.GetSha1Hash($"{directoryId}_{fileName}");
			var command = @"SELECT TOP 1 [Id] FROM [dbo].[Documents] with(nolock) where ([DirectoryId]=@directoryId AND [hash]=@hash)";
			using (var db = GetConnection())
			{
				var id = db.ExecuteScalar<long?>(
					command,
					new 
					{
						directoryId = directoryId,
						hash = hash,
						validName = validName
					},
					commandType: CommandType.Text
				);
				
				// ExecuteScalar yields null when no row matches.
				return id;
			}
		}

		/// <summary>
		/// Deletes the document and its version rows in one batch. The affected-row count covers
		/// both statements, so the result is true if either removed a row.
		/// </summary>
		public bool Delete(long id)
		{
			using (var db = GetConnection())
			{
				var delCount = db.Execute("DELETE FROM [dbo].[Documents] WHERE [Id] = @id; " + 
					"DELETE FROM [dbo].[DocumentVersions] WHERE [DocumentId] = @id",
					new { id = id },commandType: CommandType.Text);
				return delCount > 0;
			}
		}

		public void ChangeOwner(List<long> ids, long ownerId)
		{
			const string sql = "UPDATE [dbo].[Documents] SET OwnerId=@ownerId WHERE Id IN (SELECT Id FROM @ids)";

			using (var db = GetConnection())
			{
				db.Query(sql, new {
					ownerId = ownerId,
					ids = ids.ToLongIds(x => x)
				}, buffered: true, commandType: CommandType.Text);
			}
		}

		public int GetDocumentsCount(int customerId, DateTime from, DateTime? to)
		{
			var where = new List<string>();
			where.Add("u.[CustomerId] = @customerId");
			where.Add("d.[Timestamp] >= @from");
			if (to != null)
			{
				where.Add("d.[Timestamp] < @to");
			}

			var command = "SELECT COUNT(*) FROM [dbo].[Documents] d with(nolock) JOIN [dbo].[Users] u with(nolock) ON d.[OwnerId] = u.[Id]  " + SqlHelper.GetWhere(where, " AND ");
			using (var db = GetConnection())
			{
				return db.ExecuteScalar<int>(
					command,
					new
					{
						customerId,
						from,
						to
					},
					commandType: CommandType.Text
				);
			}
		}
		/// <summary>
		/// Same customer and half-open Timestamp range count as GetDocumentsCount, applied to the
		/// Files table through the file owner.
		/// </summary>
		public int GetFilesCount(int customerId, DateTime from, DateTime? to)
		{
			var where = new List<string>();
			where.Add("u.[CustomerId] = @customerId");
			where.Add("f.[Timestamp] >= @from");
			if (to != null)
			{
				where.Add("f.[Timestamp] < @to");
			}

			var command = "SELECT COUNT(*) FROM [dbo].[Files] f with(nolock) JOIN [dbo].[Users] u with(nolock) ON f.[OwnerId] = u.[Id]  " + SqlHelper.GetWhere(where, " AND ");
			using (var db = GetConnection())
			{
				return db.ExecuteScalar<int>(
					command,
					new
					{
						customerId,
						from,
						to
					},
					commandType: CommandType.Text
				);
			}
		}
	}
}
