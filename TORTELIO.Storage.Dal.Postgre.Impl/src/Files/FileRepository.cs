/*
 * Reads and writes rows of the PostgreSQL "Files" table through Dapper, with each public method
 * opening its own connection from the base class and disposing it on return. Listing and counting
 * both build their filters in GetConditions, so a page and its total always apply the same filters
 * and parameters. Get(ListOptions) adds a sort column, an optional join for sorting by owner name,
 * and LIMIT/OFFSET paging. Save and Update both go through UpdateInternal, which chooses insert or
 * update by Id and writes a newly generated id back into the entity.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Dal.Files;
using TORTELIO.Storage.Server.Dal.Files.Entities;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Files
{
    /// <summary>
    /// PostgreSQL twin of the T-SQL FileRepository: stored files (table Files).
    /// </summary>
    public sealed class FileRepository : RepositoryBase, IFileRepository
    {
        /// <summary>
        /// Every SELECT here uses this column list, so each query must alias the Files table as f.
        /// </summary>
        private const string Columns = @"f.""Id"",f.""Name"",f.""Status"",f.""MimeType"",f.""Json"",f.""Size"",f.""Description"",f.""OwnerId"",f.""ExternalId"",f.""Timestamp"",f.""AccessModifier"",f.""DirectoryId""";

        public FileRepository(IConnectionProvider connectionProvider)
            : base(connectionProvider, ConstsRepositories.R7StorageServerConnection)
        {
        }

        public void UpdateOwners(List<long> ids, long userId)
        {
            using var connection = GetConnection();
            // The list is passed as an array so that one parameter can be matched with ANY; an
            // empty list updates no rows.
            connection.Execute(@"UPDATE public.""Files"" SET ""OwnerId""=:userId WHERE ""Id"" = ANY (:ids)", new { userId, ids = ids.ToArray() });
        }

        public List<FileEntity> Get(ListOptions options)
        {
            var conditions = GetConditions(options, out var param);
            // Any SortOrder value other than Asc sorts descending.
            var order = options.SortOrder == (int)SortMode.Asc ? "ASC" : "DESC";
            var join = string.Empty;
            // Used when SortField is null or empty, and also for any parsed value that has no case
            // below.
            var sortField = @"f.""Id""";
            if (!string.IsNullOrEmpty(options.SortField))
            {
                // An unknown sort field name throws.
                switch ((DocumentSortField)Enum.Parse(typeof(DocumentSortField), options.SortField))
                {
                    // LEFT JOINs keep files with no owner or no contact in the result; their
                    // FullName is null, which PostgreSQL sorts last in ASC and first in DESC.
                    case DocumentSortField.OwnerName:
                        join = @" LEFT JOIN public.""Users"" u on u.""Id""=f.""OwnerId"" LEFT JOIN public.""Contacts"" c on c.""Id""=u.""ContactId"" ";
                        sortField = @"c.""FullName""";
                        break;
                    // Both date fields sort on the single Timestamp column.
                    case DocumentSortField.DateModified:
                    case DocumentSortField.DateCreated:
                        sortField = @"f.""Timestamp""";
                        break;
                    case DocumentSortField.Title:
                        sortField = @"f.""Name""";
                        break;
                    case DocumentSortField.Size:
                        sortField = @"f.""Size""";
                        break;
                    case DocumentSortField.Ext:
                        sortField = @"f.""MimeType""";
                        break;
                }
            }
            // Only the fixed strings chosen above are spliced into the SQL; filter values go as
            // parameters. For example, Offset 20 and Count 10 return rows 21 to 30 of the
            // ordering.
            var query = $@"SELECT {Columns} FROM public.""Files"" f {join} {SqlHelper.GetWhere(conditions)} ORDER BY {sortField} {order} LIMIT :limit OFFSET :offset";
            using var connection = GetConnection();
            return connection.Query<FileEntity>(query, param).ToList();
        }

        /// <summary>
        /// Returns the WHERE fragments and fills param with their values plus the paging values,
        /// which Count also receives.
        /// </summary>
        private static List<string> GetConditions(ListOptions options, out DynamicParameters param)
        {
            var conditions = new List<string>();
            param = new DynamicParameters();
            param.Add("offset", options.Offset);
            param.Add("limit", options.Count);
            // A user filter limits results to files that user owns at the root, outside any
            // directory.
            if (options.User != null)
            {
                // Only the user's own files that are not in a directory.
                conditions.Add(@"f.""OwnerId"" = :ownerId AND f.""DirectoryId"" is null");
                param.Add("ownerId", options.User.Id);
            }
            // An empty Ids list adds no filter, so it matches all files instead of none.
            if (options.Ids != null && options.Ids.Count > 0)
            {
                conditions.Add(@"f.""Id"" = ANY (:ids)");
                param.Add("ids", options.Ids.ToArray());
            }
            if (!string.IsNullOrWhiteSpace(options.Query))
            {
                // Wrapping in % gives a substring match, and ILIKE ignores case: "rep" matches
                // "Report.pdf".
                param.Add("query", $"%{options.Query}%");
                conditions.Add(@"(f.""Name"" ILIKE :query OR f.""Description"" ILIKE :query)");
            }
            return conditions;
        }

        public long Count(ListOptions options)
        {
            // No join or ordering is needed to count, so only the shared filters are applied.
            var conditions = GetConditions(options, out var param);
            using var connection = GetConnection();
            return connection.ExecuteScalar<long>(@"SELECT COUNT(f.""Id"") FROM public.""Files"" AS f " + SqlHelper.GetWhere(conditions), param);
        }

        public List<FileEntity> Save(List<FileEntity> items)
        {
            using var connection = GetConnection();
            // One connection serves all items; entities are changed in place, so the returned list
            // holds the same objects with any new ids set.
            foreach (var item in items)
                UpdateInternal(item, connection);
            return items;
        }

        public void UpdateDirectory(long id, long directoryId)
        {
            using var connection = GetConnection();
            // Moves one file into a directory; a missing Id updates nothing and raises no error.
            connection.Execute(@"UPDATE public.""Files"" SET ""DirectoryId""=:DirectoryId WHERE ""Id""=:Id", new { Id = id, DirectoryId = directoryId });
        }

        /// <summary>
        /// Id 0 inserts and takes the new id, otherwise the row is overwritten; an empty Json is
        /// stored as "{}".
        /// </summary>
        private static void UpdateInternal(FileEntity entity, IDbConnection connection)
        {
            var args = new
            {
                entity.Id,
                Status = (int)entity.Status,
                entity.MimeType,
                entity.Name,
                entity.ExternalId,
                Json = string.IsNullOrEmpty(entity.Json) ? "{}" : entity.Json,
                entity.Size,
                entity.Description,
                entity.OwnerId,
                entity.AccessModifier,
                entity.DirectoryId
            };
            // Id 0 marks an entity that has not been stored yet.
            if (entity.Id == 0)
            {
                // RETURNING hands back the generated key, which ExecuteScalar reads and stores on
                // the entity.
                entity.Id = connection.ExecuteScalar<long>(@"INSERT INTO public.""Files"" (""Name"",""Status"",""MimeType"",""Json"",""Size"",""Description"",""OwnerId"",""ExternalId"",""DirectoryId"",""AccessModifier"")
                    VALUES (:Name,:Status,:MimeType,:Json,:Size,:Description,:OwnerId,:ExternalId,:DirectoryId,:AccessModifier) RETURNING ""Id""", args);
            }
            else
            {
                // Every column is overwritten from the entity, so fields left unset in it replace
                // stored values.
                connection.Execute(@"UPDATE public.""Files"" SET ""Name""=:Name,""Status""=:Status,""MimeType""=:MimeType,""Json""=:Json,""Size""=:Size,""Description""=:Description,""OwnerId""=:OwnerId,""ExternalId""=:ExternalId,""DirectoryId""=:DirectoryId,""AccessModifier""=:AccessModifier WHERE ""Id""=:Id", args);
            }
        }

        public void Update(FileEntity item)
        {
            using var connection = GetConnection();
            UpdateInternal(item, connection);
        }

        public FileEntity Get(long id)
        {
            using var connection = GetConnection();
            // Returns the type's default when no row has this id.
            return connection.QueryFirstOrDefault<FileEntity>($@"SELECT {Columns} FROM public.""Files"" f WHERE f.""Id""=:id", new { id });
        }

        public bool Delete(long fileId, ISessionContext sessionContext = null)
        {
            // The optional session context is passed on to GetConnection; the method returns true
            // only if a row was removed.
            using var connection = GetConnection(sessionContext);
            return connection.Execute(@"DELETE FROM public.""Files"" WHERE ""Id""=:id", new { id = fileId }) > 0;
        }

        public IEnumerable<FileEntity> GetByDocument(long documentId)
        {
            using var connection = GetConnection();
            // Each DocumentVersions row yields one result, so a file linked by several versions
            // appears several times; ToList reads all rows before the connection is disposed.
            return connection.Query<FileEntity>($@"SELECT {Columns} FROM public.""DocumentVersions"" dv JOIN public.""Files"" f ON f.""Id"" = dv.""FileId"" WHERE dv.""DocumentId"" = :docId", new { docId = documentId }).ToList();
        }
    }
}
