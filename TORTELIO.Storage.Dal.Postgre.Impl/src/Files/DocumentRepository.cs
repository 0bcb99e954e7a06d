/*
 * Stores and queries document records in PostgreSQL through Dapper, with every statement running
 * on a connection opened for that call and disposed right after it. Save keys new rows on a hash
 * of directory id and name, and GetIdByName and IsExistsInDirectory recompute that hash to find
 * them again. Get, Count and GetCountGroup collect condition strings in lists, which
 * SqlHelper.GetWhere joins into the text placed at a format placeholder. DocumentVersions rows
 * link a document to several files, and ChangeVersion switches which one the document currently
 * points to.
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
using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Dal.Entities;
using TORTELIO.Storage.Server.Dal.Files;
using TORTELIO.Storage.Server.Dal.Files.Entities;
using StringHelper = TORTELIO.Storage.Server.Common.StringHelper;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Files
{
    /// <summary>
    /// Repository for the Documents table; besides the injected dependencies it holds no state, so
    /// no call depends on an earlier one.
    /// </summary>
    public sealed class DocumentRepository : RepositoryBase, IDocumentRepository
    {
        readonly ILocalLogger _localLogger;

        public DocumentRepository(IConnectionProvider connectionProvider, ILocalLogger localLogger) : base(connectionProvider, ConstsRepositories.R7StorageServerConnection)
        {
            _localLogger = localLogger;
        }

        /// <summary>
        /// Inserts items whose Id is 0 and updates the others, one statement per item, all on one
        /// shared connection; the same list is returned with Ids and Hashes filled in.
        /// </summary>
        public List<DocumentInfo> Save(List<DocumentInfo> items)
        {
            using (var db = GetConnection())
            {
                foreach (var item in items)
                {
                    var name = item.Name;
                    var directoryId = item.DirectoryId;
                    // A caller-supplied Hash is kept as is; only an empty one is derived, and only
                    // derived hashes can later be found by GetIdByName.
                    if (string.IsNullOrEmpty(item.Hash))
                    {
                        item.Hash = GetItemHash(directoryId, name);
                    }

                    // Defaults applied for both insert and update: a missing Date becomes the
                    // current UTC time, and a null OriginalFileId falls back to the item's FileId.
                    var param = new
                    {
                        Id = item.Id,
                        Hash = item.Hash,
                        Description=item.Description,
                        Name = name,
                        FileId = item.FileId,
                        Date = item.Date.HasValue ? item.Date.GetValueOrDefault() : DateTime.UtcNow,
                        DirectoryId = directoryId,
                        Status = item.Status,
                        Type = (int)item.Type,
                        OriginalFileId = item.OriginalFileId ?? item.FileId,
                        item.PreviewFileId,
                        item.OfflineFileId,
                        OwnerId = item.OwnerId
                    };

                    // Zero marks an item that has not been stored yet.
                    if (item.Id == 0)
                    {
                        // The INSERT runs only when no row has the same Hash and DirectoryId, and
                        // the following SELECT reads the Id back by that pair. A duplicate
                        // therefore adds no row, and the item takes the Id of the row that already
                        // exists.
                        item.Id = db.ExecuteScalar<long>(@"INSERT INTO public.""Documents"" (""FileId"" ,""Name"",""Hash"" ,""DirectoryId"" ,""Date"" ,""Description"" ,""Status"" ,""Type"" ,""OriginalFileId"" ,""PreviewFileId"",""OfflineFileId"",""OwnerId"") " +
                            @" SELECT  :FileId ,:Name, :Hash ,:DirectoryId ,:Date ,:Description ,:Status ,:Type ,:OriginalFileId,:PreviewFileId ,:OfflineFileId,:OwnerId  " +
                            @" WHERE Not exists(SELECT ""Id"" FROM public.""Documents"" d " +
                            @" WHERE d.""Hash""=:Hash AND ""DirectoryId""=:DirectoryId);" +
                             @" SELECT ""Id"" FROM public.""Documents"" AS d " +
                             @" WHERE " +
                             @" d.""Hash""=:Hash AND ""DirectoryId""=:DirectoryId",
                            param, commandType: CommandType.Text);

                    }
                    else
                    {
                        // Overwrites every column from the item and stamps Timestamp with the
                        // current UTC time. A row that matches no Id is left alone and raises no
                        // error.
                        db.Execute(@"UPDATE public.""Documents"" " +
                        @" SET ""FileId"" = :FileId " +
                        @" ,""Name"" = :Name" +
                        @",""Hash""=:Hash " +
                        @" ,""DirectoryId"" = :DirectoryId					" +
                        @" ,""Timestamp"" = timezone('utc', now()) " +
                        @" ,""Description"" = :Description " +
                        @" ,""Status"" = :Status " +
                        @" ,""Type"" = :Type " +
                        @" ,""OriginalFileId""=:OriginalFileId " +
                        @" ,""PreviewFileId""=:PreviewFileId,""OfflineFileId""=:OfflineFileId,""OwnerId""=:OwnerId" +
                        @" WHERE ""Id""=:Id", param, commandType: CommandType.Text);
                    }
                }
            }

            return items;
        }

        /// <summary>
        /// Derives the key Save uses for dedup: SHA-1 of "directoryId_name". For directory 5 and
        /// name "a.txt" the input string is "5_a.txt". The same name in another directory gives a
        /// different hash.
        /// </summary>
        private static string GetItemHash(long itemDirectoryId, string name)
        {
            return StringHelper.GetSha1Hash(string.Format("{0}_{1}", itemDirectoryId, name));
        }

        /// <summary>
        /// Returns null when the id matches no document.
        /// </summary>
        public DocumentInfo GetUserReads(long userId, long id)
        {
            return GetUserReads(userId, new List<long>() { id }).FirstOrDefault();
        }

        /// <summary>
        /// Loads documents by id together with this user's favorite and read markers for file
        /// entities.
        /// </summary>
        public List<DocumentInfo> GetUserReads(long userId, IEnumerable<long> ids)
        {
            // An empty id list returns at once without a query. An empty IN () list would not be
            // valid SQL.
            if (!ids.Any())
            {
                return new List<DocumentInfo>(0);
            }

            var idsString = string.Join(",", ids);
           
            // Favorite and Read hold the Ids of the user's UserFavorites and UserReads rows, or
            // null when there is none. Size and MimeType come from the current file,
            // OriginalMimeType from the original file. LEFT JOINs keep a document even when those
            // rows are missing.
            var sql = "SELECT doc.\"Id\" " +
                      ",doc.\"FileId\",doc.\"Hash\" " +
                 ",doc.\"Name\" " +
                 ",doc.\"DirectoryId\" " +
                 ",doc.\"Timestamp\" " +
                 ",doc.\"Date\" " +
                     ",doc.\"Description\" " +
                   ",doc.\"Status\" " +
                         ",doc.\"Type\" " +
                         ",doc.\"OriginalFileId\" " +
                     ",doc.\"PreviewFileId\", doc.\"OfflineFileId\" " +
                      ",uf.\"Id\" as Favorite " +
                 ",ur.\"Id\" as \"Read\" " +
                     ",f.\"Size\" as \"Size\", doc.\"OwnerId\" " +
                         ",f.\"MimeType\" as \"MimeType\" " +
                 ",\"of\".\"MimeType\" as \"OriginalMimeType\" " +
                     "FROM public.\"Documents\" AS doc " +
                     "  LEFT JOIN public.\"Files\" AS f " +
                    @" ON f.""Id""=doc.""FileId""" +
                  "  LEFT JOIN public.\"UserFavorites\" AS uf " +
                    @" ON uf.""EntityId"" = doc.""Id"" AND uf.""Type"" = :type" +
                    @" AND uf.""UserId"" = :userId" +
                 @" LEFT JOIN public.""Files"" AS ""of"" " +
                    @" ON ""of"".""Id""=doc.""OriginalFileId""" +
                 @" LEFT JOIN public.""UserReads"" AS ur " +
                    @" ON ur.""EntityId"" = doc.""Id"" AND ur.""Type"" = :type AND ur.""UserId"" = :userId" +
                 @" WHERE doc.""Id"" IN (" + idsString + ")";
            using (var db = GetConnection())
            {
                return db.Query<DocumentInfo>(sql,
                    new { userId = userId, type = (int)EntityTypes.File },
                    commandType: CommandType.Text).ToList();
            }

        }

        /// <summary>
        /// Builds one paged, sorted query from the optional filters in request. Separate filter
        /// groups are ANDed, and directory-style filters are ORed among themselves.
        /// </summary>
        public List<DocumentInfo> Get(GetDocument request)
        {
            var where = new List<string>();

            // Paging defaults: offset 0 and page size 1000.
            var offset = request.Offset ?? 0;
            var size = request.Size ?? 1000; var limit = string.Empty;
            var accessRights = new List<string>();
            // Access conditions are ORed together into one group, so a document passes if any of
            // them holds. Without a User, no access group is added.
            if (request.User != null)
            {
                // Non-admins, and also admins doing a text search, get the owner condition. An
                // admin without Like gets only the helper conditions, and none at all if both
                // helpers return empty.
                if (!request.User.IsAdmin() || !string.IsNullOrEmpty(request.Like))
                {
                    accessRights.Add("entity.\"OwnerId\"=:userId");
                }

                var accessFile = SqlHelper.GetConditionAccessRightsExists(request, EntityTypes.File, "entity.\"Id\"");
                var accessDirectory = SqlHelper.GetConditionAccessRightsExists(request, EntityTypes.Directory, "entity.\"DirectoryId\"");
                if (!string.IsNullOrEmpty(accessFile))
                {
                    accessRights.Add(accessFile);
                }
                if (!string.IsNullOrEmpty(accessDirectory))
                {
                    accessRights.Add(accessDirectory);
                }
            }

            // Default order is the document Date, newest first. Only a SortOrder equal to
            // SortMode.Asc switches to ascending.
            string orderName = "entity.\"Date\"";
            string orderDirection = "DESC";
            if (request.SortOrder != null)
            {
                if (request.SortOrder.Value == (int)SortMode.Asc)
                {
                    orderDirection = "ASC";
                }
            }
            var join = string.Empty;
            if (!string.IsNullOrEmpty(request.SortField))
            {
                // Enum.Parse is case-sensitive and throws ArgumentException for a SortField that
                // names no DocumentSortField member.
                switch ((DocumentSortField)Enum.Parse(typeof(DocumentSortField), request.SortField))
                {

                    // Sorting by owner name needs the Users and Contacts joins. They are placed
                    // into the FROM clause only for this case.
                    case DocumentSortField.OwnerName:
                        join = @" LEFT JOIN public.""Users"" u  on u.""Id""=entity.""OwnerId"" " +
                      @" LEFT JOIN public.""Contacts"" c    on c.""Id""=u.""ContactId"" ";
                        orderName = "c.\"FullName\"";
                        break;
                    // Timestamp sorts by the file's Timestamp, not the document's.
                    case DocumentSortField.Timestamp:
                        orderName = "f.\"Timestamp\"";
                        break;
                    case DocumentSortField.Date:
                        orderName = "entity.\"Date\"";
                        break;
                    case DocumentSortField.Id:
                        orderName = "entity.\"Id\"";
                        break;
                    case DocumentSortField.Name:
                        orderName = "entity.\"Name\"";
                        break;
                    case DocumentSortField.Size:
                        orderName = "f.\"Size\"";
                        break;
                    case DocumentSortField.Type:
                        orderName = "f.\"MimeType\"";
                        break;
                    default:
                        break;
                }

            }

            // For size 50, offset 0 gives " LIMIT(50)", and offset 20 gives " LIMIT(50) OFFSET
            // 20".
            if (offset == 0)
            {
                limit = string.Format(" LIMIT({0})", size);
            }
            else
            {
                limit = string.Format(" LIMIT({0}) OFFSET {1}", size, offset);
            }
            // The {0} placeholder is later replaced by the WHERE text, so ordering and limit
            // always follow the filters. The Files join only matches files whose AccessModifier is
            // at most the :accessModifier threshold. Other files leave Size and MimeType null
            // without dropping the document.
            var sqlWhere = "SELECT entity.\"Id\" " +
                ",entity.\"FileId\",entity.\"Hash\" " +
                 ",entity.\"Name\" " +
                 ",entity.\"DirectoryId\" " +
                 ",entity.\"Timestamp\" " +
                 ",entity.\"Date\" " +
                     ",entity.\"Description\" " +
                   ",entity.\"Status\" " +
                         ",entity.\"Type\" " +
                         ",entity.\"OriginalFileId\" " +
                     ",entity.\"PreviewFileId\", entity.\"OfflineFileId\",entity.\"OwnerId\" " +

                      @",uf.""Id"" AS Favorite" +
                 @",ur.""Id"" AS ""Read""" +
                     @",f.""Size"" AS ""Size""" +
                         @",f.""MimeType"" AS ""MimeType""" +
            @",""of"".""MimeType"" as ""OriginalMimeType""" +
             @" FROM public.""Documents"" AS entity " +
                  @"  LEFT JOIN public.""Files"" f" +
                    @"  ON f.""Id""= entity.""FileId"" AND (f.""AccessModifier"" <= :accessModifier)" +
                  @" LEFT JOIN public.""UserFavorites"" uf " +
                    @" ON uf.""EntityId"" = entity.""Id"" AND uf.""Type"" = :type and uf.""UserId""=:userId " +
                   @"LEFT JOIN public.""Files"" ""of"" on ""of"".""Id""=entity.""OriginalFileId"" " + join +
                 @" LEFT JOIN public.""UserReads"" ur " +
                    @" ON ur.""EntityId"" = entity.""Id"" AND ur.""Type"" = :type AND ur.""UserId"" = :userId " +
                  @" {0} ORDER BY " + orderName + " " + orderDirection + " " + limit;


            // type and userId are always bound because the favorite and read joins use them, even
            // when User is null.
            var whereParams = new DynamicParameters();
            whereParams.Add(":type", (int)EntityTypes.File);
            whereParams.Add(":userId", request?.User?.Id);
            // A document matches when any of its current, original or preview file ids is in the
            // list.
            if (request.FileIds != null && request.FileIds.Length > 0)
            {
                var fileIds = string.Join(",", request.FileIds);
                where.Add("(entity.\"FileId\" IN (" + fileIds + ") OR entity.\"OriginalFileId\" IN (" + fileIds + ") OR entity.\"PreviewFileId\" IN (" + fileIds + "))");
            }
            // Conditions collected here are ORed together. For example, DirectoryType Recent plus
            // DirectoryId 7 returns recently read documents or documents in directory 7.
            var whereOr = new List<string>();
            if (request.DirectoryType.HasValue)
            {
                switch (request.DirectoryType.Value)
                {
                    // Draft selects documents the user has marked as favorites.
                    case DirectoryType.Draft:
                        {
                            whereParams.Add("DocumentType", (int)EntityTypes.File);
                            whereOr.Add("entity.\"Id\" IN (SELECT uf.\"EntityId\" FROM public.\"UserFavorites\" AS uf " +
                            @" WHERE uf.""UserId""=:userId AND uf.""Type""=:DocumentType)");
                            break;
                        }
                    // Shared ORs in the entity ids built by SqlHelper.GetSharedEntityIds and
                    // requires, via a separate AND condition, that the user is not the owner.
                    // Without a User this case adds nothing.
                    case DirectoryType.Shared:
                        {
                            if (request.User != null)
                            {
                                var inSql = SqlHelper.GetSharedEntityIds(request.User, whereParams);
                                whereOr.Add("(entity.\"Id\" IN (" + inSql + "))");

                                where.Add(@"entity.""OwnerId"" <>:userId");
                            }
                            break;
                        }
                    // Recent selects documents that appear in the user's UserReads rows.
                    case DirectoryType.Recent:
                        {
                            whereParams.Add("DocumentType", (int)EntityTypes.File);
                            whereOr.Add("entity.\"Id\" IN (SELECT DISTINCT uf.\"EntityId\" FROM public.\"UserReads\" AS uf " +
                           @" WHERE uf.""UserId""=:userId AND uf.""Type""=:DocumentType)");

                            break;
                        }
                    // Trash requires the user's own documents that have at least one of three
                    // kinds of sharing: user access rights granted to someone else, any role
                    // access rights, or a shared link with LifeTime 10.
                    case DirectoryType.Trash:
                        {

                            where.Add(@"entity.""OwnerId""=:userId");

                            var isShared = @"EXISTS (SELECT ua.""EntityId"" FROM public.""UserAccessRights"" AS ua " +
                            @" WHERE ua.""UserId""<>:userId AND ua.""EntityId""=entity.""Id"" AND ua.""EntityType""=:type)";
                            var isRoleShared = @"EXISTS (SELECT ra.""EntityId"" FROM public.""RoleAccessRights"" AS ra " +
                            @" WHERE ra.""EntityId""=entity.""Id"" AND ra.""EntityType""=:type)";
                            var isLinkShared = @"EXISTS (SELECT sl.""EntityId"" FROM public.""SharedLinks"" AS sl " +
                             @" WHERE sl.""EntityId""=entity.""Id"" AND sl.""EntityType""=:type " +
                             @" AND sl.""LifeTime"" IN(10))";

                            whereOr.Add("(" + isShared + " OR " + isRoleShared + " OR " + isLinkShared + ")");

                            break;
                        }
                }
            }
            // Directory filters join the same OR group as the DirectoryType conditions above, not
            // the AND list.
            if (request.DirectoryIds != null && request.DirectoryIds.Length > 0)
            {
                var directoryIds = string.Join(",", request.DirectoryIds);
                whereOr.Add(@"entity.""DirectoryId"" IN (" + directoryIds + ")");
            }
            if (request.DirectoryId != null)
            {
                whereParams.Add(":directoryId", request.DirectoryId);
                whereOr.Add(@"entity.""DirectoryId"" = :directoryId");
            }
            // The OR group goes into the AND list only when it is not empty, wrapped in
            // parentheses so it keeps its precedence.
            if (whereOr.FastAny())
            {
                where.Add("(" + SqlHelper.JoinWhere(whereOr, " OR ") + ")");
            }
            // Bound on every call because the Files join in the query text refers to it.
            whereParams.Add(":accessModifier", FileAccessModifier.Lushay);
            if (request.Id != null)
            {
                whereParams.Add(":id", request.Id);
                where.Add(@"entity.""Id"" = :id");
            }
            // Text search is case-insensitive (ILIKE) over both Name and Description.
            if (!string.IsNullOrEmpty(request.Like))
            {
                whereParams.Add(":like", "%" + request.Like + "%");
                where.Add(@"(entity.""Name"" ILike :like OR entity.""Description"" ILike :like)");
            }
            // "%." plus the extension matches names ending in that extension, so "pdf" matches
            // "Report.PDF".
            if (!string.IsNullOrEmpty(request.Extension))
            {
                whereParams.Add("Extension", "%." + request.Extension);
                where.Add(@"(entity.""Name""  ILike :Extension)");
            }

            if (accessRights.FastAny())
            {
                where.Add("(" + string.Join(" OR ", accessRights) + ")");
            }
            // Filters on the current file's MimeType. This also drops documents whose file was not
            // joined because of the access threshold.
            if (!string.IsNullOrEmpty(request.MimeType))
            {
                whereParams.Add(":MimeType", request.MimeType);
                where.Add(@"(f.""MimeType""=:MimeType)");
            }

            using (var db = GetConnection())
            {
                // The WHERE text is built here, after every condition has been added, and put into
                // the {0} slot.
                var whereString = SqlHelper.GetWhere(where, " AND ");
                var queryText = string.Format(sqlWhere, whereString);

                return db.Query<DocumentInfo>(queryText, whereParams, commandType: CommandType.Text, buffered: true).ToList();
            }
        }
        /// <summary>
        /// Loads the lighter document shape by id. An empty list returns at once without a query.
        /// </summary>
        public List<DocumentInfo> GetShort(List<long> ids)
        {
            if (!ids.FastAny())
            {
                return new List<DocumentInfo>(0);
            }
            var condition = new List<string>(1);
            condition.Add("doc.\"Id\" IN (" + string.Join(",", ids) + ")");
            var p = new { };
            return GetShortDocumentInfos(condition, p);
        }

        /// <summary>
        /// Loads every document in one directory.
        /// </summary>
        public List<DocumentInfo> GetShort(long directoryId)
        {
            var condition = new List<string>(1);
            condition.Add("doc.\"DirectoryId\"=:directoryId");
            var p = new { directoryId = directoryId };
            return GetShortDocumentInfos(condition, p);
        }
        /// <summary>
        /// Matches any of the given hashes within one directory. The array is bound as a single
        /// parameter for = ANY, so its length does not change the SQL text.
        /// </summary>
        public List<DocumentInfo> GetShort(List<string> hash, long directoryId)
        {
            if (!hash.FastAny())
            {
                return new List<DocumentInfo>(0);
            }

            var condition = new List<string>(1);
            condition.Add("doc.\"DirectoryId\"=:directoryId AND doc.\"Hash\" = ANY(:hashes)");
            var p = new { directoryId = directoryId, hashes = hash.ToArray() };
            return GetShortDocumentInfos(condition, p);
        }

        /// <summary>
        /// Shared query for the GetShort overloads: document columns plus current file Size and
        /// MimeType. It has no user markers and no access-modifier threshold on the Files join.
        /// </summary>
        List<DocumentInfo> GetShortDocumentInfos(List<string> condition, object p)
        {
            string sql = "SELECT doc.\"Id\"  " +
            ",doc.\"FileId\",doc.\"Hash\"  " +
                 ",doc.\"Name\" " +
                 ",doc.\"DirectoryId\" " +
                 ",doc.\"Timestamp\" " +
                 ",doc.\"Date\" " +
                     ",doc.\"Description\",doc.\"Status\" " +
                         ",doc.\"Type\" " +
                         ",doc.\"OriginalFileId\" " +
                     ",doc.\"PreviewFileId\", doc.\"OfflineFileId\",doc.\"OwnerId\" " +

                 @",f.""Size"" AS ""Size""" +
                         @",f.""MimeType"" AS ""MimeType""" +
            @" FROM public.""Documents"" AS doc " +
                 @"  LEFT JOIN public.""Files"" AS f " +
                   @" ON f.""Id"" = doc.""FileId"" " +
                 SqlHelper.GetWhere(condition, " AND ") + ";";
            using (var db = GetConnection())
            {
                return db.Query<DocumentInfo>(sql, p, commandType: CommandType.Text, buffered: true).ToList();
            }
        }

        /// <summary>
        /// Sets only the Type column. Timestamp is not updated, unlike in Save.
        /// </summary>
        public void ChangeType(long id, DocumentType type)
        {
            using (var db = GetConnection())
            {
                var param = new { Id = id, Type = (int)type };

                db.Execute(@"UPDATE public.""Documents"" " +
                           @" SET ""Type""=:Type " +
                           @" WHERE ""Id""=:Id",
                    param, commandType: CommandType.Text);
            }
        }


        /// <summary>
        /// Returns one DocumentId per DocumentVersions row whose FileId is in the list, so a
        /// document linked to several of those files appears once per match. An empty input returns
        /// an empty list without a query.
        /// </summary>
        public List<long> GetVersionsByFileIds(List<long> fileIds)
        {
            if (!fileIds.FastAny())
            {
                return new List<long>(0);
            }

            var sql = "SELECT " +
                @" dv.""DocumentId"" FROM public.""DocumentVersions"" AS dv " +
                @" WHERE dv.""FileId"" IN (" + string.Join(",", fileIds) + ")";
            using (var db = GetConnection())
            {
                return db.Query<long>(sql, null, commandType: CommandType.Text, buffered: true).ToList();
            }
        }

        /// <summary>
        /// Lists the versions of one document. Id is the document id and Date is the version file's
        /// Timestamp. CurrentFileId is the document's active FileId, so a caller can tell which row
        /// is current. The inner joins drop versions whose file row or document row is missing.
        /// </summary>
        public List<DocumentVersion> GetVersions(long docId)
        {
            using (var db = GetConnection())
            {
                var sql = "SELECT " +
                    @" dv.""DocumentId"" AS ""Id"", dv.""FileId"", f.""Size"", f.""Timestamp"" as Date, f.""OwnerId"", d.""FileId"" as CurrentFileId" +
                    @" FROM public.""DocumentVersions"" AS dv " +
                     @"  INNER JOIN public.""Documents"" AS d " +
                       @" ON d.""Id"" = dv.""DocumentId""" +
                        @"  INNER JOIN public.""Files"" AS f" +
                       @" ON f.""Id"" = dv.""FileId""" +
                    @" WHERE dv.""DocumentId""=:docId";

                return db.Query<DocumentVersion>(sql,
                        new { docId = docId },
                        commandType: CommandType.Text, buffered: true)?.ToList();
            }
        }

        /// <summary>
        /// Adds the document–file pair only when it is not already present, so repeating the call
        /// has no effect.
        /// </summary>
        public void LinkVersion(long fileId, long docId)
        {
            using (var db = GetConnection())
            {
                var param = new { fileId = fileId, docId = docId };
                db.ExecuteScalar(@"INSERT INTO public.""DocumentVersions"" (""DocumentId"",""FileId"")" +
                    @"SELECT  :docId , :fileId WHERE Not Exists(SELECT " +
                    @" ""DocumentId"" FROM public.""DocumentVersions"" AS dv " +
                    @" WHERE dv.""DocumentId""=:docId AND dv.""FileId""=:fileId) "
                    , param, commandType: CommandType.Text);
            }
        }

        /// <summary>
        /// Points the document at another file. OriginalFileId and Timestamp stay unchanged, and no
        /// version row is created or required.
        /// </summary>
        public void ChangeVersion(long fileId, long docId)
        {
            using (var db = GetConnection())
            {
                var param = new { Id = docId, fileId = fileId };

                db.Execute(@"UPDATE public.""Documents"" " +
                    @" SET ""FileId""=:fileId " +
                    @" WHERE ""Id""=:Id", param, commandType: CommandType.Text);
            }
        }

        /// <summary>
        /// Groups by directory: TotalCount counts joined documents, and the unnamed third column
        /// counts documents whose Timestamp is later than the user's UserReads entry for that
        /// directory.
        /// </summary>
        public List<Counters> GetCountGroup(GetDocument request)
        {
            var p = new DynamicParameters();
            var where = new List<string>();

            // Directory reads are stored under the Directory entity type, unlike document reads.
            p.Add(":dirType", (int)EntityTypes.Directory);
            if (request.DirectoryIds.FastAny())
            {
                where.Add("d.\"Id\" IN (" + string.Join(",", request.DirectoryIds) + ")");
            }
            // Without OwnerId the read join is bound to -1. When no read row is joined,
            // ur."Timestamp" is null, the second document join matches nothing and the third
            // column is 0.
            if (request.OwnerId.HasValue)
            {
                p.Add(":ownerId", request.OwnerId);
                where.Add(@"entity.""OwnerId"" = :ownerId");
            }
            else
            {
                p.Add(":ownerId", -1);

            }

            p.Add(":accessModifier", FileAccessModifier.Lushay);
            if (request.Id != null)
            {
                p.Add(":id", request.Id);
                where.Add(@"entity.""Id"" = :id");
            }
            // This search uses LIKE, so unlike Get it is case-sensitive.
            if (!string.IsNullOrEmpty(request.Like))
            {
                p.Add(":like", "%" + request.Like + "%");
                where.Add(@"(entity.""Name"" LIKE :like OR entity.""Description"" LIKE :like)");
            }

            using (var db = GetConnection())
            {
                // Starting from DocumentDirectories keeps directories without documents in the
                // result, each with TotalCount 0.
                var sql = @"SELECT COUNT(entity.""Id"") as TotalCount,d.""Id"", COUNT(entity2.""Id"") " +
                 @" FROM public.""DocumentDirectories"" AS d " +
                        @" LEFT JOIN public.""Documents"" AS entity" +
                        @"  ON entity.""DirectoryId"" = d.""Id""" +
                 @" LEFT JOIN public.""UserReads"" AS ur " +
                    @" ON ur.""EntityId"" = d.""Id"" AND ur.""Type""=:dirType" +
                    @" AND ur.""UserId""=:ownerId" +
                    @" LEFT JOIN public.""Documents"" AS entity2" +
                     @"  ON entity2.""DirectoryId"" = d.""Id"" AND entity2.""Timestamp"">ur.""Timestamp"" " +
                     @" {0} GROUP BY d.""Id""";

                var whereString = SqlHelper.GetWhere(where, " AND ");
                sql = string.Format(sql, whereString);

                return db.Query<Counters>(sql, p, commandType: CommandType.Text, buffered: true).ToList();
            }
        }
        /// <summary>
        /// Counts documents with access rules like Get's, but applies only the directory, owner, id
        /// and text filters. DirectoryType, FileIds, Extension and MimeType are ignored here.
        /// </summary>
        public long Count(GetDocument request)
        {
            var p = new DynamicParameters();
            var accessRights = new List<string>();
            if (request.User != null)
            {
                // :userId is bound only together with the owner condition that uses it.
                if (!request.User.IsAdmin() || !string.IsNullOrEmpty(request.Like))
                {
                    accessRights.Add("entity.\"OwnerId\"=:userId");
                    p.Add(":userId", request.User.Id);
                }

                var accessFile = SqlHelper.GetConditionAccessRightsExists(request, EntityTypes.File, "entity.\"Id\"");
                var accessDirectory = SqlHelper.GetConditionAccessRightsExists(request, EntityTypes.Directory, "entity.\"DirectoryId\"");
                if (!string.IsNullOrEmpty(accessFile))
                {
                    accessRights.Add(accessFile);
                }
                if (!string.IsNullOrEmpty(accessDirectory))
                {
                    accessRights.Add(accessDirectory);
                }
            }

            var where = new List<string>();
            using (var db = GetConnection())
            {
                if (request.DirectoryIds != null && request.DirectoryIds.Length > 0)
                {
                    var directoryIds = string.Join(",", request.DirectoryIds);
                    where.Add(@"entity.""DirectoryId"" IN (" + directoryIds + ")");
                }
                if (request.DirectoryId != null)
                {
                    p.Add(":directoryId", request.DirectoryId);
                    where.Add(@"entity.""DirectoryId"" = :directoryId");
                }
                // OwnerId here filters on the owner of the joined file, not the document's
                // OwnerId.
                if (request.OwnerId != null)
                {
                    p.Add(":ownerId", request.OwnerId);
                    where.Add(@"f.""OwnerId"" = :ownerId");
                }

                p.Add(":accessModifier", FileAccessModifier.Lushay);
                if (request.Id != null)
                {
                    p.Add(":id", request.Id);
                    where.Add(@"entity.""Id"" = :id");
                }
                // Case-sensitive LIKE, as in GetCountGroup.
                if (!string.IsNullOrEmpty(request.Like))
                {
                    p.Add(":like", "%" + request.Like + "%");
                    where.Add(@"(entity.""Name"" LIKE :like OR entity.""Description"" LIKE :like)");
                }

                if (accessRights.FastAny())
                {
                    where.Add("(" + string.Join(" OR ", accessRights) + ")");
                }

                // The Files join threshold here is strictly below :accessModifier, while Get
                // allows values equal to it.
                string sqlWhere = "SELECT COUNT(entity.\"Id\") " +
                 @"  FROM public.""Documents"" AS entity " +
                 @"  LEFT JOIN public.""Files"" f" +
                  @" ON f.""Id"" = entity.""FileId"" AND (f.""AccessModifier"" < :accessModifier) {0}";


                var whereString = SqlHelper.GetWhere(where, " AND ");

                sqlWhere = string.Format(sqlWhere, whereString);
                // COUNT always returns exactly one row, so First cannot fail on an empty result.
                return db.Query<long>(sqlWhere, p, commandType: CommandType.Text, buffered: true).First();
            }
        }
        /// <summary>
        /// True when GetIdByName finds a row for this directory and name.
        /// </summary>
        public bool IsExistsInDirectory(long directoryId, string fileName)
        {
            return GetIdByName(directoryId, fileName).HasValue;
        }

        /// <summary>
        /// Recomputes the default hash from directory and name. Rows saved with a caller-supplied
        /// Hash are found only if that hash was built the same way. Returns null when nothing
        /// matches, and the first hit if several rows share the pair.
        /// </summary>
        public long? GetIdByName(long directoryId, string fileName)
        {
            var hash = GetItemHash(directoryId, fileName);
            using (var db = GetConnection())
            {
                return db.ExecuteScalar<long?>("SELECT \"Id\" FROM public.\"Documents\" " +
            @" where (""DirectoryId""=:directoryId AND ""Hash""=:hash) LIMIT (1)", new { directoryId = directoryId, hash = hash },
                    commandType: CommandType.Text);
            }
        }

        public bool Delete(long id)
        {
            using (var db = GetConnection())
            {
                // Deletes the document and its version links in one batch. The result is true when
                // the affected-row count Dapper reports for the batch is above zero.
                return db.Execute("DELETE FROM public.\"Documents\" WHERE \"Id\" =:id;" +
                @" DELETE FROM public.""DocumentVersions"" WHERE ""DocumentId"" = :id",
                    new { id = id },
                    commandType: CommandType.Text) > 0;
            }
        }

        /// <summary>
        /// Reassigns the owner of all listed documents in one UPDATE. An empty list returns without
        /// touching the database.
        /// </summary>
        public void ChangeOwner(List<long> ids, long ownerId)
        {
            if (!ids.FastAny())
            {
                return;
            }

            var sql = @"UPDATE public.""Documents"" SET ""OwnerId""=:ownerId WHERE ""Id"" IN (" + string.Join(",", ids) + ")";
            using (var db = GetConnection())
            {
                // The statement runs through Query, and its result is discarded.
                db.Query(sql, new { ownerId }, commandType: CommandType.Text, buffered: true);
                return;
            }
        }

        /// <summary>
        /// Counts documents owned by the customer's users whose Timestamp falls in [from, to).
        /// Timestamp is the last-update time set by Save, not the document Date.
        /// </summary>
        public int GetDocumentsCount(int customerId, DateTime from, DateTime? to)
        {
            var where = new List<string>();
            where.Add("u.\"CustomerId\" = :customerId");
            where.Add("d.\"Timestamp\" >= :from");
            // A null to leaves the range open-ended. The to parameter is still passed but does not
            // appear in the SQL.
            if (to != null)
                where.Add("d.\"Timestamp\" < :to");

            var sql = @"SELECT COUNT(*) FROM public.""Documents"" d " +
            @" JOIN public.""Users"" u ON d.""OwnerId"" = u.""Id"" " +
            @" " + SqlHelper.GetWhere(where, " AND ");

            using (var db = GetConnection())
            {
                return db.ExecuteScalar<int>(sql, new { customerId, from, to }, commandType: CommandType.Text);
            }
        }

        /// <summary>
        /// Same count as GetDocumentsCount, applied to Files rows by the file's owner and
        /// Timestamp.
        /// </summary>
        public int GetFilesCount(int customerId, DateTime from, DateTime? to)
        {
            var where = new List<string>();
            where.Add("u.\"CustomerId\" = :customerId");
            where.Add("f.\"Timestamp\" >= :from");
            if (to != null)
                where.Add("f.\"Timestamp\" < :to");

            var sql = @"SELECT COUNT(*) FROM public.""Files"" f " +
                     @" JOIN public.""Users"" u " +
                     @" ON f.""OwnerId"" = u.""Id"" " +
           @" " + SqlHelper.GetWhere(where, " AND ");

            using (var db = GetConnection())
            {
                return db.ExecuteScalar<int>(sql, new { customerId, from, to }, commandType: CommandType.Text);
            }
        }
    }
}
