/*
 * Reads and writes rows of the PostgreSQL "DocumentDirectories" table through Dapper, with a few
 * queries against "DirectoryPatterns", "DirectoryReads" and "UserFavorites". Each public method
 * opens its own connection from GetConnection and disposes it before returning, so no state is
 * kept between calls. The static GetHash ties writes and lookups together. Save, Update and
 * ChangeOwner fill an empty Hash from name and parent, and IsExists, GetExists and GetCopyName
 * then find directories by that same hash. Filter methods collect SQL condition strings into a
 * list and pass them to SqlHelper to build the WHERE part, while Copy clones the template rows
 * from GetPatterns into new directories through Save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Dal.Files;
using TORTELIO.Storage.Server.Dal.Files.Entities;
using StringHelper = TORTELIO.Storage.Server.Common.StringHelper;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Files
{
    public sealed class DocumentDirectoryRepository : RepositoryBase, IDocumentDirectoryRepository
    {
        /// <summary>
        /// Full DocumentDirectory column list. Only Get(name, userId) uses this constant, while the
        /// other methods repeat the same list inline; it reads "HasRights" but not "HasShare".
        /// </summary>
        const string Select = "SELECT entity.\"AuthorId\",entity.\"Color\",entity.\"Size\",entity.\"SourceParentId\", entity.\"Id\" ,entity.\"Name\" ,entity.\"Description\" ,entity.\"ParentId\" ,entity.\"Order\" ,entity.\"Type\" ,entity.\"CustomerId\" ,entity.\"SendNotification\" ,entity.\"IconId\" ,entity.\"OwnerId\",entity.\"PatternId\",entity.\"Timestamp\",entity.\"IsDeleted\", entity.\"Hash\", entity.\"HasRights\"  FROM public.\"DocumentDirectories\" AS entity  ";

        /// <summary>
        /// Connections come from the provider for the connection name held in
        /// ConstsRepositories.R7StorageServerConnection.
        /// </summary>
        public DocumentDirectoryRepository(IConnectionProvider connectionProvider) : base(
            connectionProvider, ConstsRepositories.R7StorageServerConnection)
        {
        }

        /// <summary>
        /// Returns a short projection (author, id, name, parent, type, owner) for the given ids,
        /// enough to walk a parent chain without loading full rows. An empty list returns an empty
        /// result without touching the database.
        /// </summary>
        public List<DirectoryShortParent> GetParents(List<long> ids)
        {
            if (!ids.FastAny()) return new List<DirectoryShortParent>();
            var wheres = new List<string>();
            using (var db = GetConnection())
            {
                var param = new DynamicParameters();
                // One id gives an equality test and several give an IN list, e.g. [7] yields
                // "Id"=7 and [7,9] yields "Id" IN (7,9). The ids are written into the SQL as
                // numbers, so param stays empty.
                if (ids.Count == 1) wheres.Add($"entity.\"Id\"={ids.FirstOrDefault()}");
                else wheres.Add($"entity.\"Id\" IN ({string.Join(",", ids)})");

                string where = SqlHelper.GetWhere(wheres, " AND ");
                string query = $" SELECT entity.\"AuthorId\",entity.\"Id\" ,entity.\"Name\", entity.\"ParentId\", entity.\"Type\", entity.\"OwnerId\" FROM public.\"DocumentDirectories\" AS entity {where}";
                return db.Query<DirectoryShortParent>(query, param).ToList();
            }
        }

        /// <summary>
        /// Inserts items whose Id is 0 and updates all others, one statement per item on a single
        /// connection. It returns the same list, with Ids and Hashes set on the items in place.
        /// </summary>
        public List<DocumentDirectory> Save(List<DocumentDirectory> items)
        {
            using (var db = GetConnection())
                foreach (var item in items)
                {
                    string name = item.Name;
                    long? parentId = item.ParentId;
                    // A missing hash is derived from name and parent before writing, because the
                    // insert's duplicate guard compares on Hash.
                    if (string.IsNullOrEmpty(item.Hash))
                    {
                        string hash = GetHash(name, parentId);
                        item.Hash = hash;
                    }

                    if (item.Id == 0)
                    {
                        // The row is inserted only when no row with the same OwnerId already has
                        // this Hash, so a second directory with the same name under the same
                        // parent for one owner is not added. When the guard suppresses the insert,
                        // RETURNING produces no row to read back.
                        const string query = "INSERT INTO public.\"DocumentDirectories\" (\"AuthorId\",\"Color\",\"Name\",\"Hash\" ,\"Description\" ,\"ParentId\" ,\"Order\" ,\"IconId\" ,\"CustomerId\" ,\"SendNotification\" ,\"Type\",\"PatternId\",\"OwnerId\",\"HasRights\",\"SourceParentId\")  SELECT :AuthorId,:Color,:Name, :Hash , :Description ,:ParentId ,:Order ,:IconId ,:CustomerId ,:SendNotification ,:Type,:PatternId,:OwnerId,:HasRights,:SourceParentId  WHERE (NOT EXISTS(SELECT \"Id\" FROM public.\"DocumentDirectories\" AS dd    where dd.\"OwnerId\"=:OwnerId AND dd.\"Hash\"=:Hash)) RETURNING \"Id\";";
                        item.Id = db.ExecuteScalar<long>(query, item);
                    }
                    else
                    {
                        // Sets the editable columns and stamps Timestamp with the current UTC time
                        // on the server; CustomerId, PatternId and IsDeleted keep their stored
                        // values.
                        const string query = "UPDATE public.\"DocumentDirectories\"" +
                                             "SET \"AuthorId\"=:AuthorId,\"Color\"=:Color,\"Size\"=:Size,\"SourceParentId\"=:SourceParentId,\"Name\"=:Name, \"Hash\"=:Hash,\"OwnerId\"=:OwnerId " +
                                             ",\"Description\"=:Description,\"Timestamp\"=timezone('utc', now()) " +
                                             ",\"ParentId\"=:ParentId " +
                                             ",\"Type\"=:Type " +
                                             ",\"IconId\"=:IconId " +
                                             ",\"SendNotification\" = :SendNotification " +
                                             ",\"Order\"=:Order " +
                                             ",\"HasRights\"=:HasRights " +
                                             "WHERE \"Id\"=:Id";
                        db.Execute(query, item);
                    }
                }
            return items;
        }

        /// <summary>
        /// Narrower than Save's update. Only author, colour, size, description, hash, name, icon,
        /// notification flag and order change, and ParentId, OwnerId, Type, HasRights and
        /// SourceParentId are left alone, so this cannot move a directory or hand it to another
        /// owner.
        /// </summary>
        public List<DocumentDirectory> Update(List<DocumentDirectory> items)
        {
            using (var db = GetConnection())
                foreach (var item in items)
                {
                    string name = item.Name;
                    long? parentId = item.ParentId;
                    // Hash is filled only when empty; a hash already on the item is written back
                    // unchanged.
                    if (string.IsNullOrEmpty(item.Hash))
                    {
                        string hash = GetHash(name, parentId);
                        item.Hash = hash;
                    }
                    const string query = "UPDATE public.\"DocumentDirectories\"SET \"AuthorId\"=:AuthorId,\"Color\"=:Color,\"Size\"=:Size  ,\"Description\"=:Description,\"Hash\"=:Hash,\"Name\"=:Name,\"Timestamp\"=timezone('utc', now()) " +
                                         ",\"IconId\"=:IconId " +
                                         ",\"SendNotification\" = :SendNotification " +
                                         ",\"Order\"=:Order " +
                                         " WHERE \"Id\"=:Id";
                    db.Execute(query, item);
                }
            return items;
        }

        /// <summary>
        /// Sets CustomerId on every directory whose OwnerId is userId. Rows owned by the negated
        /// customer id (see Copy) have a different OwnerId and are not touched.
        /// </summary>
        public void ChangeCustomer(int customerId, long userId)
        {
            using (var db = GetConnection())
            {
                const string query = "UPDATE public.\"DocumentDirectories\" SET " +
                                     " \"CustomerId\"=:customerId " +
                                     " WHERE \"OwnerId\"=:userId";
                db.Execute(query, new { customerId, userId });
            }
        }

        /// <summary>
        /// Returns every non-deleted top-level directory (ParentId NULL) across all owners and
        /// customers, with no access-rights filter.
        /// </summary>
        public List<DocumentDirectory> GetAllRoots()
        {
            var wheres = new List<string>();
            string where = string.Empty;
            using (var db = GetConnection())
            {
                var param = new DynamicParameters();
                wheres.Add("entity.\"ParentId\" IS NULL AND entity.\"IsDeleted\"=false");

                where = SqlHelper.GetWhere(wheres, " AND ");

                string query =
                    $"SELECT entity.\"AuthorId\",entity.\"Color\",entity.\"Size\",entity.\"SourceParentId\", entity.\"Id\" ,entity.\"Name\" ,entity.\"Description\" ,entity.\"ParentId\" ,entity.\"Order\" ,entity.\"Type\" ,entity.\"CustomerId\" ,entity.\"SendNotification\" ,entity.\"IconId\" ,entity.\"OwnerId\",entity.\"PatternId\",entity.\"Timestamp\",entity.\"IsDeleted\", entity.\"Hash\", entity.\"HasRights\"  FROM public.\"DocumentDirectories\" AS entity   {where}";
                return db.Query<DocumentDirectory>(query, null, buffered: true).ToList();
            }
        }

        /// <summary>
        /// Hashes the name alone for a root, or "name_parentId" for a child. For example, "Docs"
        /// under parent 42 hashes the text "Docs_42", while "Docs" at the root hashes "Docs". The
        /// same name under different parents gets different hashes, and the owner is not part of
        /// the input.
        /// </summary>
        private static string GetHash(string name, long? parentId)
        {
            string hash = StringHelper.GetSha1Hash(name);
            if (parentId != null)
            {
                hash = StringHelper.GetSha1Hash($"{name}_{parentId}");
            }
            return hash;
        }

        /// <summary>
        /// Reads the template directories from "DirectoryPatterns" in ascending Order. Only id,
        /// name, description, parent, order, type and icon are selected, so the other properties
        /// keep their defaults and Hash stays unset.
        /// </summary>
        public List<DocumentDirectory> GetPatterns()
        {
            using (var db = GetConnection())
            {
                var param = new DynamicParameters();
                const string query = "SELECT \"Id\" ,\"Name\" ,\"Description\" ,\"ParentId\" ,\"Order\" ,\"Type\"  ,\"IconId\"  FROM public.\"DirectoryPatterns\" AS entity  ORDER By \"Order\" asc";
                return db.Query<DocumentDirectory>(query, param, buffered: true).ToList();
            }
        }

        /// <summary>
        /// Returns the ids of directories shared with the user. The SQL text and some parameters
        /// come from SqlHelper.GetSharedEntityIds, and this method adds :type and :userId for it. A
        /// null user yields an empty list.
        /// </summary>
        public List<long> GetSharedToMe(User user)
        {

            if (user == null) return new List<long>(0);
            using (var db = GetConnection())
            {
                var param = new DynamicParameters();
                var subQuery = SqlHelper.GetSharedEntityIds(user, param);
                param.Add(":type", (int)EntityTypes.Directory);
                param.Add(":userId", user.Id);

                return db.Query<long>(subQuery, param, buffered: true).ToList();
            }
        }

        /// <summary>
        /// Sets the "HasShare" flag on the given ids to hasShare; an empty list does nothing.
        /// GetSharedByMe reads this flag back.
        /// </summary>
        public void UpdateShare(List<long> ids, bool hasShare)
        {
            if (!ids.FastAny()) return;
            string query = $"UPDATE public.\"DocumentDirectories\" SET \"HasShare\"=:hasShare WHERE \"Id\" IN ({string.Join(",", ids)}) ";
            using (var db = GetConnection())
            {
                db.Execute(query, new { hasShare });
            }
        }

        /// <summary>
        /// Finds sibling directories (same ParentId) that share a name, or where one name is the
        /// other's name plus " Old". For example, "Reports" and "Reports Old" under one parent both
        /// come back. The first query collects one side of each pair, the second the other side,
        /// and Distinct merges them. Root directories never pair up, because NULL = NULL is not
        /// true in SQL.
        /// </summary>
        public List<long> GetDoubles()
        {
            using (var db = GetConnection())
            {
                var param = new DynamicParameters();
                const string query = "select distinct dd.\"Id\"  from \"DocumentDirectories\" d  " +
                                     "INNER JOIN \"DocumentDirectories\" dd ON dd.\"ParentId\" = d.\"ParentId\" " +
                                     "and (d.\"Name\"=dd.\"Name\" OR d.\"Name\"=dd.\"Name\" || ' Old') and dd.\"Id\"<>d.\"Id\"";
                var ids = db.Query<long>(query, param).ToList();
                ids.AddRange(db.Query<long>("select distinct d.\"Id\"  from \"DocumentDirectories\" d  " +
                                            "INNER JOIN \"DocumentDirectories\" dd ON dd.\"ParentId\" = d.\"ParentId\" " +
                                            "and (d.\"Name\"=dd.\"Name\" OR d.\"Name\"=dd.\"Name\" || ' Old') and dd.\"Id\"<>d.\"Id\"", param));
                return ids.Distinct().ToList();
            }
        }

        /// <summary>
        /// Finds a free sibling name by appending a counter. If "Report" exists under parentId, it
        /// tries "Report(0)", "Report(1)" and so on, at one IsExists query per candidate. IsExists
        /// matches by hash across all owners. After 200 candidates the loop stops and returns
        /// "Report(199)" even if that name is taken.
        /// </summary>
        public string GetCopyName(long parentId, string name)
        {
            int i = 0;
            string startName = name;
            while (IsExists(parentId, name) && i < 200)
            {
                name = $"{startName}({i})";
                i++;
            }
            return name;
        }

        /// <summary>
        /// Returns the ids of the user's own directories that carry per-entity rights or a share
        /// flag. A null user yields an empty list.
        /// </summary>
        public List<long> GetSharedByMe(User user)
        {
            if (user == null) return new List<long>(0);
            using (var db = GetConnection())
            {
                var param = new DynamicParameters();
                param.Add("@userId", user.Id);
                param.Add("@type", (int)EntityTypes.Directory);
                const string query = "SELECT \"Id\" FROM public.\"DocumentDirectories\" entity   WHERE entity.\"OwnerId\"=:userId AND (entity.\"HasRights\"=true OR entity.\"HasShare\"=True)";
                return db.Query<long>(query, param, buffered: true).ToList();
            }
        }

        /// <summary>
        /// Main listing query. It builds AND-joined filters from the request, adds an OR group for
        /// id, parent and favourite selection and an access-rights block, then orders by Id
        /// descending with optional paging.
        /// </summary>
        public List<DocumentDirectory> Get(GetDocumentDirectory request)
        {
            string limit = string.Empty;
            // Paging needs Size. Size 20 with Offset 40 gives " LIMIT(20) OFFSET 40", Size alone
            // gives only the limit, and an Offset without Size is ignored.
            if (request.Size != null && request.Offset != null)
            {
                limit = $" LIMIT({request.Size}) OFFSET {request.Offset}";
            } else if (request.Size != null)
            {
                limit = $" LIMIT({request.Size})";
            }
            
            
            // {0} receives the where variable, which is never assigned beyond empty, and {1} the
            // conditions built below; both are filled by string.Format at the end.
            string query = "SELECT entity.\"AuthorId\",entity.\"Color\",entity.\"Size\",entity.\"SourceParentId\", entity.\"Id\" ,entity.\"Name\" ,entity.\"Description\" ,entity.\"ParentId\" ,entity.\"Order\" ,entity.\"Type\" ,entity.\"CustomerId\" ,entity.\"SendNotification\" ,entity.\"IconId\" ,entity.\"OwnerId\",entity.\"PatternId\",entity.\"Timestamp\",entity.\"IsDeleted\", entity.\"Hash\", entity.\"HasRights\"  FROM public.\"DocumentDirectories\" AS entity  {0} {1} ORDER By \"Id\" desc"+ limit + ";";
            var wheres = new List<string>();

            string where = string.Empty;
            using (var db = GetConnection())
            {
                var param = new DynamicParameters();

                // Deleted rows are hidden unless IsDelete is set, in which case deleted and live
                // rows both come back.
                if (!request.IsDelete)
                {
                    wheres.Add("entity.\"IsDeleted\"=false");

                } 
               
                // Case-insensitive substring match on Name through ILIKE: "rep" is bound as
                // "%rep%", and any % or _ in the input also act as wildcards.
                if (!string.IsNullOrEmpty(request.Like))
                {
                    param.Add(":like", "%" + request.Like + "%");
                    wheres.Add("(entity.\"Name\" ILike :like)");
                }

                if (request.ParentId != null)
                {
                    wheres.Add("entity.\"ParentId\"=:ParentId");
                    param.Add(":ParentId", request.ParentId);
                }

                if (!string.IsNullOrEmpty(request.Name))
                {
                    wheres.Add("entity.\"Name\"=:name");
                    param.Add(":Name", request.Name);
                }


                // Conditions in addWheres are alternatives: they are OR-ed together and then added
                // as a single AND term.
                var addWheres = new List<string>();
                // When the request is not recursive, it selects by Ids. OnlyChildren gives the
                // direct children of those ids, OnlyIds gives exactly those rows, and otherwise
                // both the rows and their direct children come back. With no ids, top-level
                // directories are chosen, and recursive requests add no id or parent term here.
                if (!request.IsRecursive)
                {
                    if (request.Ids.FastAny())
                    {
                        string ids = string.Join(",", request.Ids);
                        
                        
                        if (request.OnlyChildren)
                        {
                            addWheres.Add($"entity.\"ParentId\" IN ({ids})");
                        }else if (request.OnlyIds)
                        {
                            addWheres.Add($"(entity.\"Id\" IN ({ids}))");
                        }
                        else
                        {
                            addWheres.Add($"(entity.\"Id\" IN ({ids}) OR entity.\"ParentId\" IN ({ids}))");
                        }

                    }
                    else
                    {
                        addWheres.Add($"entity.\"ParentId\" IS NULL");
                    }
                }

                // :OwnerId is bound whenever there is a user, because the favourites subquery, the
                // access group and the owner fallback below all refer to it.
                if (request.User != null)
                {
                    param.Add(":OwnerId", request.User.Id);
                }

                // Type is matched as a bit flag: "Type" & :Type = :Type keeps rows that have all
                // bits of the requested type. Value 512 with a user is handled apart: it selects
                // the user's entries from "UserFavorites" as an OR alternative instead of testing
                // bits.
                if (request.Type != null && request.Type != DirectoryType.None)
                {
                    param.Add(":EntityTypes", (int)EntityTypes.Directory);
                    param.Add(":Type", (int)request.Type);
                    if ((int)request.Type == 512)
                    {
                        if (request.User != null)
                        {
                            addWheres.Add(
                                "(entity.\"Id\" IN (SELECT uf.\"EntityId\" FROM public.\"UserFavorites\" uf  WHERE uf.\"UserId\"=:OwnerId AND uf.\"Type\"=:EntityTypes))");
                        }
                        else
                        {
                            wheres.Add("(entity.\"Type\" & :Type = :Type)");
                        }
                    }
                    else
                    {
                        wheres.Add("(entity.\"Type\" & :Type = :Type)");
                    }
                   
                }

                // Example: Ids [3,5] in the default mode with type 512 for a user gives (("Id" IN
                // (3,5) OR "ParentId" IN (3,5)) OR ("Id" IN favourites)), so favourites outside
                // those ids also come back.
                if (addWheres.Count > 0) wheres.Add("(" + string.Join(" OR ", addWheres) + ")");
                
                param.Add(":publicType", (int)DirectoryType.Public);
                if (request.User != null)
                {
                    // Customer-wide directories are owned by the negated customer id, as Copy sets
                    // up, so customer 12 is matched here as owner -12.
                    param.Add(":OwnerCustomerId", -request.User.CustomerId);
                }

                // When SqlHelper returns an access condition, a row passes if any of these holds:
                // it is public or owned by the user or the user's customer; HasNotRights is true
                // and the row has no rights of its own; or the row has rights and the helper's
                // condition holds for it.
                string conditionAccessRights = SqlHelper.GetConditionAccessRights(request, EntityTypes.Directory, "entity.\"Id\"");
                if (!string.IsNullOrEmpty(conditionAccessRights))
                {
                    List<string> wheresAccess = new List<string>(3);
                    if (request.User != null)
                    {
                        wheresAccess.Add("(entity.\"Type\"=:publicType OR entity.\"OwnerId\"=:OwnerId OR entity.\"OwnerId\"=:OwnerCustomerId)");
                    }
                    if (request.HasNotRights != null)
                    {
                        if (request.HasNotRights.Value)
                        {
                            wheresAccess.Add("(entity.\"HasRights\"=false)");
                        }
                    }
                    wheresAccess.Add($"(entity.\"HasRights\"=true AND {conditionAccessRights})");
                    wheres.Add($"({SqlHelper.JoinWhere(wheresAccess, " OR ")})");
                }
                else if (request.User != null)
                {
                    wheres.Add("(entity.\"OwnerId\"=:OwnerId OR entity.\"OwnerId\"=:OwnerCustomerId)");
                }

                string conditions = SqlHelper.GetWhere(wheres, " AND ");

                var query2 = string.Format(query, where, conditions);

                return db.Query<DocumentDirectory>(query2, param, buffered: true).ToList();
            }
        }

        /// <summary>
        /// Customer folders, owned by the negated customer id, sorted by Order.
        /// </summary>
        public List<DocumentDirectory> GetByCustomerId(int customerId)
        {
            var wheres = new List<string>();

            using (var db = GetConnection())
            {
                var param = new DynamicParameters();
                param.Add(":customerId", customerId);
                // Both terms must hold, e.g. customer 12 needs CustomerId 12 and OwnerId -12.
                wheres.Add("entity.\"CustomerId\"=@customerId");
                wheres.Add("entity.\"OwnerId\"=-@customerId");

                string where = SqlHelper.GetWhere(wheres, " AND ");

                string query =
                    $"SELECT entity.\"AuthorId\",entity.\"Color\",entity.\"Size\",entity.\"SourceParentId\", entity.\"Id\" ,entity.\"Name\" ,entity.\"Description\" ,entity.\"ParentId\" ,entity.\"Order\" ,entity.\"Type\" ,entity.\"CustomerId\" ,entity.\"SendNotification\" ,entity.\"IconId\" ,entity.\"OwnerId\",entity.\"PatternId\",entity.\"Timestamp\",entity.\"IsDeleted\", entity.\"Hash\", entity.\"HasRights\"  FROM public.\"DocumentDirectories\" AS entity  {where} ORDER By \"Order\" asc";
                return db.Query<DocumentDirectory>(query, param, buffered: true).ToList();
            }
        }

        /// <summary>
        /// Returns all directories whose Type equals directoryType exactly, across owners and
        /// including deleted rows. This is an equality test, unlike the bit test in Get(request).
        /// </summary>
        public List<DocumentDirectory> Get(DirectoryType directoryType)
        {
            var wheres = new List<string>();

            using (var db = GetConnection())
            {
                var param = new DynamicParameters();
                param.Add(":directoryType", (int)directoryType);
                wheres.Add("entity.\"Type\"= :directoryType");

                string where = SqlHelper.GetWhere(wheres, " AND ");

                string query =
                    $"SELECT entity.\"AuthorId\",entity.\"Color\",entity.\"Size\",entity.\"SourceParentId\", entity.\"Id\" ,entity.\"Name\" ,entity.\"Description\" ,entity.\"ParentId\" ,entity.\"Order\" ,entity.\"Type\" ,entity.\"CustomerId\" ,entity.\"SendNotification\" ,entity.\"IconId\" ,entity.\"OwnerId\",entity.\"PatternId\",entity.\"Timestamp\",entity.\"IsDeleted\", entity.\"Hash\", entity.\"HasRights\"  FROM public.\"DocumentDirectories\" AS entity  {where}";

                return db.Query<DocumentDirectory>(query, param, buffered: true).ToList();
            }
        }

        /// <summary>
        /// Full rows for the given ids, including deleted ones. Empty input returns an empty list
        /// without querying.
        /// </summary>
        public List<DocumentDirectory> Get(List<long> ids)
        {
            if (!ids.FastAny()) return new List<DocumentDirectory>(0);
            var wheres = new List<string>();

            using (var db = GetConnection())
            {
                var param = new DynamicParameters();
                if (ids.Count == 1) wheres.Add($"entity.\"Id\"={ids.FirstOrDefault()}");
                else wheres.Add($"entity.\"Id\" IN ({string.Join(",", ids)})");

                string where = SqlHelper.GetWhere(wheres, " AND ");

                string query =
                    $"SELECT entity.\"AuthorId\",entity.\"Color\",entity.\"Size\",entity.\"SourceParentId\", entity.\"Id\" ,entity.\"Name\" ,entity.\"Description\" ,entity.\"ParentId\" ,entity.\"Order\" ,entity.\"Type\" ,entity.\"CustomerId\" ,entity.\"SendNotification\" ,entity.\"IconId\" ,entity.\"OwnerId\",entity.\"PatternId\",entity.\"Timestamp\",entity.\"IsDeleted\", entity.\"Hash\", entity.\"HasRights\"  FROM public.\"DocumentDirectories\" AS entity  {where}";
                return db.Query<DocumentDirectory>(query, param, buffered: true).ToList();
            }
        }

        /// <summary>
        /// True when any directory has the hash of name under parentId. Owner and IsDeleted are not
        /// considered, so a deleted directory or one belonging to another owner still counts.
        /// </summary>
        public bool IsExists(long parentId, string name)
        {

            string hash = GetHash(name, parentId);
            using (var db = GetConnection())
            {
                var param = new DynamicParameters();
                param.Add(":hash", hash);
                const string query =
                    "SELECT \"Id\" FROM public.\"DocumentDirectories\" AS entity   WHERE entity.\"Hash\"=:hash LIMIT 1";
                return db.Query<long?>(query, param, buffered: true).FirstOrDefault() != null;
            }
        }

        /// <summary>
        /// Returns the first directory with the hash of name under parentId, limited to ownerId
        /// when one is given, or null if none matches. A null parentId hashes the name alone, which
        /// matches root directories as Save stores them.
        /// </summary>
        public DocumentDirectory GetExists(long? parentId, string name, long? ownerId)
        {
            var wheres = new List<string>();
            wheres.Add("entity.\"Hash\"=:hash");
            if (ownerId != null) wheres.Add("entity.\"OwnerId\"=:ownerId");

            string query =
                "SELECT entity.\"AuthorId\",entity.\"Color\",entity.\"Size\",entity.\"SourceParentId\", entity.\"Id\" ,entity.\"Name\" ,entity.\"Description\" ,entity.\"ParentId\" ,entity.\"Order\" ,entity.\"Type\" ,entity.\"CustomerId\" ,entity.\"SendNotification\" ,entity.\"IconId\" ,entity.\"OwnerId\",entity.\"PatternId\",entity.\"Timestamp\",entity.\"IsDeleted\", entity.\"Hash\", entity.\"HasRights\"  FROM public.\"DocumentDirectories\" AS entity   " + 
                SqlHelper.GetWhere(wheres, " AND ") + " LIMIT 1";
            string hash = GetHash(name, parentId);
            using (var db = GetConnection())
            {
                var param = new DynamicParameters();
                param.Add(":hash", hash);
                param.Add(":ownerId", ownerId);
                return db.Query<DocumentDirectory>(query, param, buffered: true).FirstOrDefault();
            }
        }

        /// <summary>
        /// Gives an owner a copy of every template. Each clone records its template in PatternId,
        /// gets ownerId as owner and author, and is saved as a new root with Id 0. Clones of the
        /// customer avatar, document and image templates are owned by the negated customer id
        /// instead, the form that GetByCustomerId and Get(request) look for.
        /// </summary>
        public void Copy(long ownerId, int customerId)
        {
            var directories = GetPatterns();
            foreach (var d in directories)
            {
                d.CustomerId = customerId;
                d.PatternId = d.Id;
                d.OwnerId = ownerId;
                d.AuthorId = ownerId;
                switch (d.Type)
                {
                    case DirectoryType.CustomerAvatars:
                        d.OwnerId = -customerId;
                        break;
                    case DirectoryType.CustomerDocuments:
                        d.OwnerId = -customerId;
                        break;
                    case DirectoryType.CustomerImages:
                        d.OwnerId = -customerId;
                        break;
                }
                // Clearing ParentId flattens any template hierarchy, so Save hashes each clone
                // from its name alone. Save's owner-and-hash guard then skips a template whose
                // name this owner already has at the root.
                d.ParentId = null;
                d.SourceParentId = null;
                d.Id = 0;
            }
            
            Save(directories);
        }

        public void Delete(long id, long ownerId)
        {
            using (var db = GetConnection())
            {
                var param = new
                {
                    id,
                    ownerId
                };
                // Rows made from a template (PatternId set) never match, so template copies cannot
                // be removed through this method; nor can directories of another owner.
                const string query = "DELETE FROM public.\"DocumentDirectories\" where \"Id\"=:id and \"OwnerId\"=:ownerId and \"PatternId\" IS NULL";
                db.Execute(query, param);
            }
        }

        /// <summary>
        /// Adds the directory whose Id is id, only if it has no parent, and then every descendant
        /// found in the flat list, depth first. Items already in result are skipped, so a parent
        /// loop such as A→B→A stops once both have been added.
        /// </summary>
        static void FillRecursive(List<DocumentDirectory> documentDirectories, long id, List<DocumentDirectory> result)
        {
            foreach (var d in documentDirectories)
            {
                if (!result.Contains(d))
                {
                    if (d.Id == id && d.ParentId == null)
                    {
                        result.Add(d);
                        continue;
                    }

                    if (d.ParentId != null && d.ParentId == id)
                    {
                        result.Add(d);
                        FillRecursive(documentDirectories, d.Id, result);
                    }
                }
            }
        }

        /// <summary>
        /// Name search ordered by Order. The ILIKE filter always applies, so a null or empty Like
        /// becomes "%%" and matches every non-null name. Type is an exact match here, and deleted
        /// rows are not excluded.
        /// </summary>
        public List<DocumentDirectory> Search(GetDocumentDirectory request)
        {
            const string query =
                "SELECT entity.\"AuthorId\",entity.\"Color\",entity.\"Size\",entity.\"SourceParentId\", entity.\"Id\" ,entity.\"Name\" ,entity.\"Description\" ,entity.\"ParentId\" ,entity.\"Order\" ,entity.\"Type\" ,entity.\"CustomerId\" ,entity.\"SendNotification\" ,entity.\"IconId\" ,entity.\"OwnerId\",entity.\"PatternId\",entity.\"Timestamp\",entity.\"IsDeleted\", entity.\"Hash\", entity.\"HasRights\"  FROM public.\"DocumentDirectories\" AS entity  {0} {1}  ORDER By \"Order\" asc";
            var wheres = new List<string>();
            string where = string.Empty;
            using (var db = GetConnection())
            {
                var param = new DynamicParameters();
                param.Add(":like", "%" + request.Like + "%");
                wheres.Add("entity.\"Name\" ILIKE :like ");
                if (request.Type != null)
                {
                    wheres.Add("entity.\"Type\"=:Type");
                    param.Add(":Type", (int)request.Type);
                }

                // With an access condition and a user, the user's own directories also pass;
                // without a user the access condition alone decides. With no access condition, no
                // ownership filter is added.
                string conditionAccessRights = SqlHelper.GetConditionAccessRightsExists(request, EntityTypes.Directory, "entity.\"Id\"");
                if (!string.IsNullOrEmpty(conditionAccessRights))
                {
                    if(request.User != null) {
                        param.Add(":OwnerId", request.User.Id);
                        wheres.Add($"(entity.\"OwnerId\"=:OwnerId OR {conditionAccessRights})"); 
                    }else wheres.Add(conditionAccessRights);       
                }

                string conditions = SqlHelper.GetWhere(wheres, " AND ");
                string query2 = string.Format(query, where, conditions);

                return db.Query<DocumentDirectory>(query2, param, buffered: true).ToList();
            }
        }

        /// <summary>
        /// Records that the user read the directory at readDate. The insert adds a row only when
        /// none exists for this directory and user, and the update in the same command then sets
        /// ReadDate either way. Repeated calls therefore keep one row holding the most recently
        /// passed date.
        /// </summary>
        public void MarkAsRead(long id, User user, DateTime readDate)
        {
            using (var db = GetConnection())
            {
                var param = new
                {
                    directoryId = id,
                    userId = user.Id,
                    readDate = readDate
                };
                const string query = "INSERT INTO public.\"DirectoryReads\" (\"DirectoryId\" ,\"UserId\" ,\"ReadDate\") SELECT :DirectoryId ,:UserId ,:ReadDate  WHERE NOT EXISTS(SELECT \"Id\" FROM public.\"DirectoryReads\" AS dr  where dr.\"DirectoryId\"= :DirectoryId AND dr.\"UserId\"=:UserId); UPDATE public.\"DirectoryReads\" SET \"ReadDate\"  = :ReadDate where \"DirectoryId\"= :DirectoryId AND \"UserId\"=:UserId;";
                db.Execute(query, param);
            }
        }

        /// <summary>
        /// Sets HasRights on the listed ids, so Get's access block checks per-entity rights for
        /// them; an empty list does nothing.
        /// </summary>
        public void MarkAsHasHasRights(List<long> ids)
        {
            if (!ids.FastAny()) return;
            string query = $"UPDATE public.\"DocumentDirectories\" SET \"HasRights\"=true WHERE \"Id\" IN ({string.Join(",", ids)}) ";
            using (var db = GetConnection())
            {
                db.Execute(query);
            }
        }

        /// <summary>
        /// Clears HasRights on the listed ids. Such rows then pass Get's access block only as
        /// public or owned rows, or when HasNotRights is requested.
        /// </summary>
        public void UnMarkAsHasHasRights(List<long> ids)
        {
            if (!ids.FastAny()) return;
            string query = $"UPDATE public.\"DocumentDirectories\" SET \"HasRights\"=false WHERE \"Id\" IN ({string.Join(",", ids)}) ";
            using (var db = GetConnection())
            {
                db.Execute(query);
            }
        }

        /// <summary>
        /// Moves the listed directories to ownerId and, when parentId is given, under that parent
        /// in the same statement; an empty list does nothing.
        /// </summary>
        public void ChangeOwner(List<long> ids, long ownerId, long? parentId)
        {
            if (!ids.FastAny()) return;
            string query = $"UPDATE public.\"DocumentDirectories\" SET \"OwnerId\"={ownerId} ";
            if (parentId != null)
            {
                query += $", \"ParentId\" = {parentId.Value} ";
            }
            query+= $" WHERE \"Id\" IN ({string.Join(",", ids)})";
            using (var db = GetConnection())
            {
                db.Execute(query);
            }
        }

        /// <summary>
        /// Returns this user's directories with exactly this name, at any depth and including
        /// deleted ones.
        /// </summary>
        public List<DocumentDirectory> Get(string name, long userId)
        {
            var query = $"{Select} WHERE entity.\"OwnerId\" = {userId} AND entity.\"Name\" =:name";
            using (var db = GetConnection())
            {
                return db.Query<DocumentDirectory>(query, new { name }).ToList();
            }
        }

        /// <summary>
        /// Rewrites name, hash, owner, description, parent, customer, template link and type of one
        /// directory by Id, with Timestamp taken from the server's now(). As in Save, a missing
        /// Hash is first derived from the name and parent.
        /// </summary>
        public void ChangeOwner(DocumentDirectory directory)
        {
            using (var db = GetConnection())
            {
                string name = directory.Name;
                long? parentId = directory.ParentId;
                if (string.IsNullOrEmpty(directory.Hash))
                {
                    string hash = GetHash(name, parentId);
                    directory.Hash = hash;
                }
                var query = $"UPDATE public.\"DocumentDirectories\" SET \"Name\"=:Name, \"Hash\"=:Hash, \"OwnerId\"=:OwnerId, \"Description\"=:Description, \"Timestamp\"=now(), \"ParentId\"=:ParentId, \"CustomerId\"=:customerId, \"PatternId\"=:patternId, \"Type\"=:Type  WHERE \"Id\"=:Id";
                db.Execute(query, directory);
            }
        }
    }
}
