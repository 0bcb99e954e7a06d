/*
 * Reads and writes document directories in the DocumentDirectories table with Dapper, and also
 * reads the DirectoryPatterns templates and keeps one entry per directory and user in the
 * DirectoryReads log. Every public method opens its own connection through the base class, builds
 * the SQL text, runs it and closes the connection, so nothing is kept between calls. Most queries
 * collect conditions in a list and format them into the shared _select. A SHA-1 hash of the name,
 * combined with the parent id when there is one, identifies a directory within its parent: Save,
 * Update and ChangeOwner fill it when it is empty, and IsExists, GetExists and GetCopyName look it
 * up. Copy turns each pattern into a root directory for a new owner by passing it through Save.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Files.Entities;
using TORTELIO.Storage.Server.Dal.Files;
using StringHelper = TORTELIO.Storage.Server.Common.StringHelper;

namespace TORTELIO.Storage.Server.Dal.Impl.Files
{
    /// <summary>
    /// A directory owned by a customer stores the negated customer id in OwnerId, so customer 15 is
    /// stored as OwnerId -15; Copy writes rows this way, and Get and GetByCustomerId find them by
    /// it.
    /// </summary>
    public sealed class DocumentDirectoryRepository : RepositoryBase, IDocumentDirectoryRepository
    {
        /// <summary>
        /// The connection name constant is handed to the base class, and GetConnection uses it for
        /// every statement below.
        /// </summary>
        public DocumentDirectoryRepository()
            : base(ConstsRepositories.R7StorageServerConnection)
        {
        }

        /// <summary>
        /// Returns id, name, parent, type, owner and author for the given directories, deleted ones
        /// included; an empty list returns an empty result without a query.
        /// </summary>
        public List<DirectoryShortParent> GetParents(List<long> ids)
        {
            if (!ids.FastAny())
            {
                return new List<DirectoryShortParent>(0);
            }

            var sql = @"SELECT entity.[Id] ,entity.[Name] ,entity.[ParentId],entity.[Type],entity.[OwnerId],entity.[AuthorId] FROM [dbo].[DocumentDirectories] entity with(nolock) {0}";
            var where = new List<string>();

            using (var conn = GetConnection())
            {
                var parms = new DynamicParameters(); ;

                // The values are written straight into the text, so parms stays empty: one id
                // becomes an equality test, and [3,8] becomes "entity.[Id] IN(3,8)". The ids are
                // longs, so only digits, signs and commas reach the SQL.
                if (ids.Count == 1)
                {
                    where.Add(string.Format("entity.[Id]={0}", ids.FirstOrDefault()));
                }
                else
                {
                    where.Add("entity.[Id] IN(" + string.Join(",", ids) + ")");
                }

                // SqlHelper.GetWhere turns the collected conditions into the clause that fills the
                // {0} slot of the statement.
                var whereString = SqlHelper.GetWhere(where, " AND ");

                sql = string.Format(sql, whereString);
                return conn.Query<DirectoryShortParent>(sql, parms, commandType: CommandType.Text).ToList();
            }
        }
        /// <summary>
        /// Writes the editable fields of each directory one row at a time and returns the same
        /// list. ParentId, OwnerId, Type and SourceParentId are not written here, so moving or
        /// re-owning a directory goes through Save or ChangeOwner. The server sets Timestamp in
        /// UTC.
        /// </summary>
        public List<DocumentDirectory> Update(List<DocumentDirectory> items)
        {
            var sql = @"UPDATE [dbo].[DocumentDirectories] SET [AuthorId]=@AuthorId,[Color]=@Color,[Size]=@Size  ,[Description]=@Description,[Hash]=@Hash,[Name]=@Name,[Timestamp]=GETUTCDATE() ,[IconId]=@IconId ,[SendNotification] = @SendNotification ,[Order]=@Order  WHERE [Id]=@Id";

            using (var conn = GetConnection())
            {
                foreach (var item in items)
                {
                    var name = item.Name;

                    var parentId = item.ParentId;
                    // The hash is computed only when it is missing. An item that arrives with a
                    // Hash keeps it even if Name changed, so the stored hash still reflects the
                    // name and parent it was made from.
                    if (string.IsNullOrEmpty(item.Hash))
                    {
                        var hash = GetHash(name, parentId);
                        item.Hash = hash;
                    }

                    conn.Execute(sql, item, commandType: System.Data.CommandType.Text);
                }
            }

            return items;
        }

        /// <summary>
        /// Sets CustomerId on every directory whose OwnerId equals userId. Rows owned by a customer
        /// through a negated id change only if that id equals userId.
        /// </summary>
        public void ChangeCustomer(int customerId, long userId)
        {
            var sql = @"UPDATE  [dbo].[DocumentDirectories] SET  [CustomerId]=@customerId  WHERE [OwnerId]=@userId";

            using (var conn = GetConnection())
            {
                conn.Execute(sql, new
                {
                    customerId,
                    userId
                }, commandType: System.Data.CommandType.Text);
            }
        }

        public List<DocumentDirectory> Save(List<DocumentDirectory> items)
        {
            // The insert runs only when this owner has no directory with the same hash yet, so one
            // owner cannot get two same-named directories under one parent. SELECT SCOPE_IDENTITY()
            // then returns the new id to the caller, or nothing when the insert was skipped.
            var sql = @"INSERT INTO [dbo].[DocumentDirectories]
						   ([AuthorId],[Color],[Name],[Hash],[Size],[SourceParentId]
						   ,[Description]
						   ,[ParentId]
						   ,[Order]
						   ,[IconId]
						   ,[CustomerId]
						   ,[SendNotification]
						   ,[Type],[PatternId],[OwnerId],[HasRights])
					 SELECT
						   @AuthorId,@Color,@Name,@Hash,@Size,@SourceParentId
						   ,@Description
						   ,@ParentId
						   ,@Order
						   ,@IconId
						   ,@CustomerId
						   ,@SendNotification
						   ,@Type,@PatternId,@OwnerId,@HasRights
                        WHERE (NOT EXISTS(SELECT TOP 1 1 FROM [dbo].[DocumentDirectories] dd with(nolock) 
                                                where dd.OwnerId=@OwnerId AND dd.[Hash]=@Hash)); 
                        SELECT SCOPE_IDENTITY();";
            // The update path rewrites nearly every column, OwnerId and ParentId included, and
            // unlike the insert it runs no duplicate-hash check.
            var sqlUpdate = @"UPDATE [dbo].[DocumentDirectories] SET [AuthorId]=@AuthorId,[Color]=@Color,[Size]=@Size,[SourceParentId]=@SourceParentId,
						   	[Name]=@Name, [Hash]=@Hash,[OwnerId]=@OwnerId
						   ,[Description]=@Description,[Timestamp]=GETUTCDATE()
						   ,[ParentId]=@ParentId
					       ,[Type]=@Type
					       ,[IconId]=@IconId
					       ,[SendNotification] = @SendNotification,[HasRights]=@HasRights
						   ,[Order]=@Order WHERE [Id]=@Id";

            using (var conn = GetConnection())
            {
                foreach (var item in items)
                {
                    var name = item.Name;

                    var parentId = item.ParentId;
                    if (string.IsNullOrEmpty(item.Hash))
                    {
                        var hash = GetHash(name, parentId);
                        item.Hash = hash;
                    }
                    string request;

                    
                    // An Id of 0 marks a new directory. The insert's scalar result is written back
                    // into the item, so callers find the new id in the returned list. Any other Id
                    // is treated as an existing row and updated by Id.
                    if (item.Id == 0)
                    {
                        request = sql;
                        item.Id = conn.ExecuteScalar<long>(request, item, commandType: System.Data.CommandType.Text);
                    }
                    else
                    {
                        request = sqlUpdate;
                        conn.Execute(request, item, commandType: System.Data.CommandType.Text);
                    }
                }
            }

            return items;
        }

        /// <summary>
        /// Returns the top-level directories that are not deleted, for every owner and customer.
        /// </summary>
        public List<DocumentDirectory> GetAllRoots()
        {
            var sql = _select + " {0} ";
            var where = new List<string>();

            using (var conn = GetConnection())
            {
                var parms = new DynamicParameters();

                where.Add("entity.[ParentId] is null AND entity.[IsDeleted]=0");

                var whereString = SqlHelper.GetWhere(where, " AND ");

                sql = string.Format(sql, whereString);

                return conn.Query<DocumentDirectory>(sql, parms, commandType: CommandType.Text).ToList();
            }
        }

        /// <summary>
        /// A root directory hashes its bare name, and a child hashes "name_parentId", so "Docs"
        /// under parent 42 hashes "Docs_42". The same name can repeat under different parents but
        /// yields one hash within a parent. Two roots named "Docs" share a hash whatever their
        /// owner, which is why Save's duplicate check also compares OwnerId.
        /// </summary>
        private static string GetHash(string name, long? parentId)
        {
            var hash = StringHelper.GetSha1Hash(name);
            if (parentId != null)
            {
                hash = StringHelper.GetSha1Hash(string.Format("{0}_{1}", name,parentId));
            }

            return hash;
        }

        /// <summary>
        /// Reads the templates in display order into DocumentDirectory objects. Id, ParentId and
        /// Type hold the pattern's values until Copy rewrites them, and Hash is not selected.
        /// </summary>
        public List<DocumentDirectory> GetPatterns()
        {
            var sql = @"SELECT [Id]
						  ,[Name]
						  ,[Description]
						  ,[ParentId]
						  ,[Order]
						  ,[Type]  
						  ,[IconId]		 
					  FROM [dbo].[DirectoryPatterns] entity with(nolock)  
					  ORDER By [Order] asc";

            using (var conn = GetConnection())
            {
                var parms = new DynamicParameters();
                return conn.Query<DocumentDirectory>(sql, parms, commandType: CommandType.Text).ToList();
            }
        }

        /// <summary>
        /// A null user yields an empty list. The SQL and some of its parameters come from
        /// SqlHelper.GetSharedEntityIds, and the directory entity type and the user id are added
        /// here for that query to use.
        /// </summary>
        public List<long> GetSharedToMe(User user)
        {
            if (user == null)
            {
                return new List<long>(0);
            }

            using (var conn = GetConnection())
            {
                var parms = new DynamicParameters();
                var sql = SqlHelper.GetSharedEntityIds(user,parms);
                parms.Add("@type",(int)EntityTypes.Directory);
                parms.Add("@userId",user.Id);
                return conn.Query<long>(sql, parms, commandType: CommandType.Text).ToList();
            }

        }

        /// <summary>
        /// Sets or clears HasShare on the listed directories, and GetSharedByMe reads this flag. An
        /// empty list returns without a query.
        /// </summary>
        public void UpdateShare(List<long> ids, bool hasShare)
        {
            if (!ids.FastAny())
            {
                return;
            }

            var sql = "UPDATE [dbo].[DocumentDirectories] SET [HasShare]=@hasShare WHERE Id IN (" + string.Join(",",ids) + ") ";

            using (var conn = GetConnection())
            {
               conn.Execute(sql, new {hasShare}, commandType: System.Data.CommandType.Text);
            }
        }

        /// <summary>
        /// Ids of directories that share their parent with another directory of the same name (or
        /// of that name with " Old"); both members of each pair are returned.
        /// </summary>
        public List<long> GetDoubles()
        {
            using (var db = GetConnection())
            {
                return db.Query<long>("SELECT d.[Id] FROM [dbo].[DocumentDirectories] d INNER JOIN [dbo].[DocumentDirectories] dd ON dd.[ParentId] = d.[ParentId] " +
                    "AND (d.[Name] = dd.[Name] OR d.[Name] = dd.[Name] + ' Old' OR dd.[Name] = d.[Name] + ' Old') AND dd.[Id] <> d.[Id] GROUP BY d.[Id]").ToList();
            }
        }

        /// <summary>
        /// Tries the original name first, then "name(0)", "name(1)" and so on. If "Report" and
        /// "Report(0)" exist, the result is "Report(1)". After 200 renamed candidates the loop
        /// stops and returns "name(199)" without checking it. Each attempt is a separate IsExists
        /// query, which matches by hash across all owners and includes deleted rows.
        /// </summary>
        public string GetCopyName(long parentId, string name)
        {
            const int depth = 200;
            var number = 0;
            var source = name;

            for (; IsExists(parentId, name) && number < depth; number++)
            {
                name = $"{source}({number})";
            }

            return name;
        }

        /// <summary>
        /// A null user yields an empty list. Otherwise returns the ids of the user's own
        /// directories that carry explicit rights or a share flag.
        /// </summary>
        public List<long> GetSharedByMe(User user)
        {
            if (user == null)
            {
                return new List<long>(0);
            }

            using (var conn = GetConnection())
            {
                var parms = new DynamicParameters();
                parms.Add("@userId", user.Id);
                parms.Add("@type", (int)EntityTypes.Directory);

                var sql = @"SELECT Id FROM [dbo].[DocumentDirectories] entity with(nolock)  WHERE entity.OwnerId=@userId AND (entity.[HasRights]=1 OR entity.[HasShare]=1)";
                return conn.Query<long>(sql, parms, commandType: CommandType.Text).ToList();
            }
        }

        /// <summary>
        /// Builds one filtered, ordered query from the request. Entries in where are joined with
        /// AND, while tmp collects alternatives that are joined with OR into a single where entry.
        /// The hierarchy filter and the Favorites filter therefore widen each other rather than
        /// narrow. The {0} slot gets order, which stays empty, and {1} gets the WHERE clause.
        /// </summary>
        public List<DocumentDirectory> Get(GetDocumentDirectory request)
        {
            var sql = _select + @" 
					  {0}
					  {1}
					  ORDER By [Order] asc";
            var where = new List<string>();
            var order = string.Empty;

            using (var conn = GetConnection())
            {
                var parms = new DynamicParameters();

                // Deleted directories are left out unless IsDelete asks for them.
                if (!request.IsDelete)
                {
                    where.Add("entity.[IsDeleted]=0");
                }

                //search
                if (!string.IsNullOrEmpty(request.Like))
                {
                    // The search text is wrapped in % here, so "rep" matches any name containing
                    // it. A % or _ inside the text also acts as a wildcard.
                    parms.Add("@like", "%"+request.Like+"%");
                    where.Add("(entity.[Name] Like @like)");
                }

                if (request.ParentId != null)
                {
                    where.Add("entity.[ParentId]=@ParentId");
                    parms.Add("@ParentId", request.ParentId);
                }

               if (!string.IsNullOrEmpty(request.Name))
                {
                    where.Add("entity.[Name]=@name");
                    parms.Add("@Name", request.Name);
                }

                var tmp = new List<string>();
                // Without IsRecursive the result is limited to one level. OnlyChildren returns the
                // children of Ids, OnlyIds returns the listed directories, and the default returns
                // both. With no Ids, only roots are returned. IsRecursive skips this block, so
                // depth is not limited.
                if (!request.IsRecursive)
                {
                    if (request.Ids.FastAny())
                    {
                        if (request.OnlyChildren)
                        {
                            tmp.Add("entity.[ParentId] IN (" + string.Join(",", request.Ids) + ")");
                        }
                        else if (request.OnlyIds)
                        {
                            tmp.Add("(entity.[Id] IN (" + string.Join(",", request.Ids) + "))");
                        }
                        else
                        {
                            tmp.Add("(entity.[Id] IN (" + string.Join(",", request.Ids) + ") OR entity.[ParentId] IN (" + string.Join(",", request.Ids) + "))");
                        }
                    }
                    else
                    {
                        tmp.Add("entity.[ParentId] is null");
                    }
                }

                // @OwnerId is bound only here and is used by the Favorites and access conditions
                // below.
                if (request.User != null)
                {
                     parms.Add("@OwnerId", request.User.Id);
                }

                if (request.Type != null)
                {
                    // Type is a bit test: a row passes when it has every bit of the requested
                    // type. A request for 2 matches a stored 6 (6 & 2 = 2) but not a stored 4.
                    // NotDefinet turns the type filter off.
                    if (request.Type.Value != DirectoryType.NotDefinet)
                    {
                        parms.Add("@EntityTypes", (int)EntityTypes.Directory);
                        parms.Add("@Type", (int)request.Type.Value);
                        if (request.Type.Value == DirectoryType.Favorites)
                        {
                            if (request.User != null)
                            {
                                // With a user, Favorites also returns any directory the user
                                // marked in UserFavorites. This alternative joins the OR group
                                // with the hierarchy alternatives.
                                tmp.Add("((entity.[Type] & @Type = @Type) OR entity.[Id] IN (SELECT uf.[EntityId] FROM [dbo].[UserFavorites] uf  WHERE uf.[UserId]=@OwnerId AND uf.[Type]=@EntityTypes))");
                            }
                            else
                            {
                                where.Add("(entity.[Type] & @Type = @Type)");
                            }
                        }
                        else
                        {
                            where.Add("(entity.[Type] & @Type = @Type)");
                        }
                    }
                }

                where.Add(String.Join(" OR ", tmp) );

                // Rows whose Type is 1 pass the access check below whatever their owner.
                parms.Add("@publicType", 1);

                if(request.User != null)
                {
                    // Customer-owned rows carry the negated customer id, so this value lets the
                    // user see the directories of their own customer.
                    parms.Add("@OwnerCustomerId", -request.User.CustomerId);
                }

                // When the helper returns a condition, a row passes if any of these holds: it has
                // Type 1, it is owned by the user or their customer, it has HasRights 0 while
                // HasNotRights is true, or it has HasRights 1 and meets the helper's condition.
                // All of these become one AND term.
                var conditionAccessRightsSql = SqlHelper.GetConditionAccessRights(request, EntityTypes.Directory);
                if (!string.IsNullOrEmpty(conditionAccessRightsSql))
                {

                    var andAccessString = new List<string>(3);
                    if (request.User != null)
                    {
                        andAccessString.Add("(entity.Type=@publicType OR entity.[OwnerId]=@OwnerId OR entity.[OwnerId]=@OwnerCustomerId)");
                    }
                    if (request.HasNotRights != null)
                    {
                        if (request.HasNotRights.Value)
                        {
                            andAccessString.Add("(entity.[HasRights]=0)");
                        }
                    }
                    andAccessString.Add("(entity.[HasRights]=1 AND" + conditionAccessRightsSql + ")");
                    where.Add("(" + SqlHelper.JoinWhere(andAccessString, " OR ") + ")");
                }
                else
                {
                    // Without an access condition, a known user sees only their own and their
                    // customer's directories, and with no user no owner filter is added.
                    if (request.User != null)
                    {
                        where.Add("(entity.[OwnerId]=@OwnerId OR entity.[OwnerId]=@OwnerCustomerId)");

                    }
                }

                var whereString = SqlHelper.GetWhere(where, " AND ");

                sql = string.Format(sql, order, whereString);

                return conn.Query<DocumentDirectory>(sql, parms, commandType: CommandType.Text).ToList();
            }
        }

        /// <summary>
        /// Both CustomerId and the negated owner id must match, so only customer-owned rows come
        /// back. The user-owned directories Copy creates for the same customer are excluded, and
        /// deleted rows are included.
        /// </summary>
        public List<DocumentDirectory> GetByCustomerId(int customerId)
        {
            var sql = _select + @"{0} ORDER By [Order] asc";
            var where = new List<string>();

            using (var conn = GetConnection())
            {
                var parms = new DynamicParameters();

                parms.Add("@customerId", customerId);

                where.Add("entity.[customerId]=@customerId");
                where.Add("entity.[OwnerId]=-@customerId");

                var whereString = SqlHelper.GetWhere(where, " AND ");

                sql = string.Format(sql, whereString);

                return conn.Query<DocumentDirectory>(sql, parms, commandType: CommandType.Text).ToList();
            }
        }

        /// <summary>
        /// Uses an exact type match rather than the bit test in Get, and includes deleted rows.
        /// </summary>
        public List<DocumentDirectory> Get(DirectoryType directoryType)
        {
            var sql = _select + @"{0}";
            var where = new List<string>();

            using (var conn = GetConnection())
            {
                var parms = new DynamicParameters();

                parms.Add("@directoryType", (int)directoryType);

                where.Add("entity.[Type]= @directoryType");

                var whereString = SqlHelper.GetWhere(where, " AND ");

                sql = string.Format(sql, whereString);

                return conn.Query<DocumentDirectory>(sql, parms, commandType: CommandType.Text).ToList();
            }
        }

        public List<DocumentDirectory> Get(List<long> ids)
        {
            var sql = _select + "{0}";
            var where = new List<string>();

            using (var conn = GetConnection())
            {
                var parms = new DynamicParameters();

                if (ids.Count == 1)
                {
                    where.Add(string.Format("entity.[Id]={0}", ids.FirstOrDefault()));
                }
                else
                {
                    parms.Add("@ids", ids);
                    where.Add("entity.[Id] IN @ids");
                }

                var whereString = SqlHelper.GetWhere(where, " AND ");

                sql = string.Format(sql, whereString);

                return conn.Query<DocumentDirectory>(sql, parms, commandType: CommandType.Text).ToList();
            }
        }
        
        /// <summary>
        /// Returns one owner's directories with an exact name, across all parents and including
        /// deleted ones. userId is a long, so formatting it into the text yields only digits and a
        /// sign.
        /// </summary>
        public List<DocumentDirectory> Get(string name, long userId)
        {
            var sql = string.Format("{0} WHERE entity.[OwnerId] = {1} AND entity.[Name] = @name", _select, userId);

            using (var conn = GetConnection())
            {
                return conn.Query<DocumentDirectory>(sql, new { name }, commandType: CommandType.Text).ToList();
            }
        }

        /// <summary>
        /// True when any row has the hash for this name under parentId, whatever its owner or
        /// deleted flag. parentId is never null here, so the bare-name hash used for roots is never
        /// checked.
        /// </summary>
        public bool IsExists(long parentId, string name)
        {
            var sql = @"SELECT [Id] FROM [dbo].[DocumentDirectories] entity with(nolock)  
					  WHERE entity.[Hash]=@hash";

            var hash = GetHash(name, parentId);
            using (var conn = GetConnection())
            {
                var parms = new DynamicParameters();
                parms.Add("@hash", hash);
                var id = conn.Query<long?>(sql, parms, commandType: CommandType.Text).FirstOrDefault();

                return id != null;
            }
        }

        /// <summary>
        /// Returns the first directory with this name under parentId, or null when none exists. A
        /// null parent means a root, and a null ownerId means any owner. With several matches,
        /// which comes first is not fixed, because the query has no ORDER BY.
        /// </summary>
        public DocumentDirectory GetExists(long? parentId, string name, long? ownerId)
        {

            var wheres = new List<string> { "entity.[Hash]=@hash" };
            if (ownerId != null)
            {
                wheres.Add("entity.[OwnerId]=@ownerId");
            }
            var sql = _select + " " + SqlHelper.GetWhere(wheres, " AND ");
            var hash = GetHash(name, parentId);
            using (var conn = GetConnection())
            {
                var parms = new DynamicParameters();
                parms.Add("@hash", hash);
                parms.Add("@ownerId", ownerId);

                return conn.Query<DocumentDirectory>(sql, parms, commandType: CommandType.Text).FirstOrDefault();
            }
        }

        /// <summary>
        /// Gives an owner one root directory per pattern, each tagged with the customer and with
        /// the id of the pattern it came from.
        /// </summary>
        public void Copy(long ownerId, int customerId)
        {
            var patterns =  GetPatterns();
            foreach (var item in patterns)
            {
                item.CustomerId = customerId;
                item.PatternId = item.Id;
                item.OwnerId = ownerId;
                item.AuthorId = ownerId;

                // These three types are owned by the customer through the negated id, so Get
                // returns them to any user whose CustomerId matches. Every other type belongs to
                // ownerId.
                switch (item.Type)
                {
                    case DirectoryType.TemplatesUsers:
                        item.OwnerId = -customerId;
                        break;
                    case DirectoryType.TemplatesCustomers:
                        item.OwnerId = -customerId;
                        break;
                    case DirectoryType.PublishList:
                        item.OwnerId = -customerId;
                        break;
                }
               
                // Clearing ParentId makes each pattern a root, so the patterns' nesting is not
                // reproduced. Because Hash was not read, Save computes it from the bare name. An
                // Id of 0 sends each item down Save's insert path, and the PatternId set above
                // means Delete will not remove these rows.
                item.ParentId = null;
                item.SourceParentId = null;
                item.Id = 0;
            }
           
            // Save's insert skips any row whose owner already has that hash. Calling Copy again
            // for the same owner, or for another user of the same customer for the customer-owned
            // types, inserts nothing for names that already exist.
            Save(patterns);
        }

        public void Delete(long id, long ownerId)
        {
            // Rows created from a pattern have a PatternId and are never removed by this
            // statement, nor are directories of another owner.
            var sql = @"DELETE FROM [dbo].[DocumentDirectories] where [Id]=@id and [OwnerId]=@ownerId and [PatternId] is null";

            using (var conn = GetConnection())
            {
                conn.Execute(sql,new {id, ownerId}, commandType: System.Data.CommandType.Text);
            }
        }

        /// <summary>
        /// Collects the directory with this id, but only if it is a root, then all its descendants
        /// depth first, from a flat list. Entries already in result are skipped. For A(1, root),
        /// B(2, parent 1) and C(3, parent 2), id 1 gives [A, B, C]: A is added, B matches parent 1,
        /// and the nested call for 2 adds C.
        /// </summary>
        private static void FillRecursive(List<DocumentDirectory> documentDirectories, long id,List<DocumentDirectory> result)
        {
            foreach (var directory in documentDirectories)
            {
                if (result.Contains(directory))
                {
                    continue;
                }

                if (directory.Id == id)
                {
                    if (directory.ParentId == null)
                    {
                        result.Add(directory);
                    }
                }

                if (directory.ParentId != null)
                {
                    if (directory.ParentId == id)
                    {
                        result.Add(directory);
                        FillRecursive(documentDirectories, directory.Id, result);
                    }
                }
            }
        }

        /// <summary>
        /// Unlike Get, this applies no hierarchy, deleted or favorites rules. The % signs are added
        /// in SQL around the parameter, and Type must match exactly. Access comes from
        /// SqlHelper.GetConditionAccessRightsExists and is ORed with ownership when a user is
        /// known. When the helper returns nothing, no access or owner condition is added.
        /// </summary>
        public List<DocumentDirectory> Search(GetDocumentDirectory request)
        {
            var sql = _select + @"{0}
					  {1}
					  ORDER By [Order] asc";
            var where = new List<string>();
            var order = string.Empty;

            using (var conn = GetConnection())
            {
                var parms = new DynamicParameters();


                parms.Add("@like", request.Like);
                where.Add("entity.[Name] LIKE '%'+@like +'%'");

                if (request.Type != null)
                {
                    where.Add("entity.[Type]=@Type");
                    parms.Add("@Type", (int)request.Type.Value);
                }

                var conditionExists = SqlHelper.GetConditionAccessRightsExists(request, EntityTypes.Directory);
                if (!string.IsNullOrEmpty(conditionExists))
                {
                    if (request.User != null)
                    {
                        parms.Add("@OwnerId", request.User.Id);
                        where.Add("(entity.[OwnerId]=@OwnerId OR " + conditionExists + ")");
                    }
                    else
                    {
                        where.Add(conditionExists);
                    }

                }

                var whereString = SqlHelper.GetWhere(where, " AND ");

                sql = string.Format(sql, order, whereString);

                return conn.Query<DocumentDirectory>(sql, parms, commandType: CommandType.Text).ToList();
            }
        }

        /// <summary>
        /// Both statements run in one batch: the insert adds the row only on the first call for a
        /// directory and user, and the update then always writes readDate. So there is one row per
        /// pair, holding the date from the last call.
        /// </summary>
        public void MarkAsRead(long id,User user, DateTime readDate)
        {
            var sql = @"INSERT INTO [dbo].[DirectoryReads]
					   ([DirectoryId]
					   ,[UserId]
					   ,[ReadDate])
				 SELECT
					   @DirectoryId
					   ,@UserId
					   ,@ReadDate 
					   WHERE NOT exists(SELECT top 1 1 FROM [dbo].[DirectoryReads] dr with(nolock) where dr.[DirectoryId]= @DirectoryId AND dr.[UserId]=@UserId);
			  UPDATE [dbo].[DirectoryReads] SET [ReadDate]  = @ReadDate where [DirectoryId]= @DirectoryId AND [UserId]=@UserId
			";

            using (var conn = GetConnection())
            {
                conn.Execute(sql, new {DirectoryId= id, UserId = user.Id, ReadDate = readDate}, commandType: System.Data.CommandType.Text);
            }
        }

        /// <summary>
        /// Sets HasRights on the listed directories, which makes Get check them against the
        /// helper's rights condition and GetSharedByMe report them. An empty list returns without a
        /// query.
        /// </summary>
        public void MarkAsHasHasRights(List<long> ids)
        {
            if (!ids.FastAny())
            {
                return ;
            }

            var sql = "UPDATE [dbo].[DocumentDirectories] SET [HasRights]=1 WHERE Id IN (" + string.Join(",", ids) + ") ";

            using (var conn = GetConnection())
            {
                conn.Execute(sql, null, commandType: System.Data.CommandType.Text);
            }
        }

        /// <summary>
        /// Clears HasRights, so in Get these rows pass by ownership, Type 1, or the HasNotRights
        /// option. An empty list returns without a query.
        /// </summary>
        public void UnMarkAsHasHasRights(List<long> ids)
        {
            if (!ids.FastAny())
            {
                return;
            }

            var sql = "UPDATE [dbo].[DocumentDirectories] SET [HasRights]=0 WHERE Id IN (" + string.Join(",", ids) + ") ";

            using (var conn = GetConnection())
            {
                conn.Execute(sql, null, commandType: System.Data.CommandType.Text);
            }
        }

        /// <summary>
        /// Moves the listed directories to a new owner and, when parentId is given, under that
        /// parent; otherwise they keep their parent. The hash is not recomputed, so a moved
        /// directory keeps the hash built from its old parent.
        /// </summary>
        public void ChangeOwner(List<long> ids, long ownerId, long? parentId)
        {
            if (!ids.FastAny())
            {
                return;
            }

            var parms =new DynamicParameters();
            parms.Add("@ownerId",ownerId);

            // ownerId is a long, so formatting it into the text yields only digits and a sign. The
            // ids are joined the same way further down.
            var sql = $"UPDATE [dbo].[DocumentDirectories] SET [OwnerId]= {ownerId} ";

            if (parentId != null)
            {
                sql += ", [ParentId] = @parentId ";
                parms.Add("@parentId", parentId.Value);
            }
            
            sql +=" WHERE Id IN (" + string.Join(",", ids) + ")";

            using (var conn = GetConnection())
            {
                conn.Query(sql, parms, commandType: System.Data.CommandType.Text);
            }
        }

        /// <summary>
        /// Rewrites the name, owner, parent, customer, pattern link and type of one directory by
        /// Id. Color, Size, Order and the rights and share flags are kept. The hash is recomputed
        /// only when the caller left it empty.
        /// </summary>
        public void ChangeOwner(DocumentDirectory directory)
        {
            var sql = @"UPDATE [dbo].[DocumentDirectories] SET
						   	[Name]=@Name, [Hash]=@Hash,[OwnerId]=@OwnerId
						   ,[Description]=@Description,[Timestamp]=GETUTCDATE()
						   ,[ParentId]=@ParentId
						   ,[CustomerId]=@customerId
						   ,[PatternId]=@patternId
					       ,[Type]=@Type
					        WHERE [Id]=@Id";

            using (var conn = GetConnection())
            {
               
                var name = directory.Name;
                var parentId = directory.ParentId;
                if (string.IsNullOrEmpty(directory.Hash))
                {
                    var hash = GetHash(name, parentId);
                    directory.Hash = hash;
                }

                conn.Execute(sql, directory, commandType: System.Data.CommandType.Text);
            }
        }


        /// <summary>
        /// Shared column list for DocumentDirectory reads, with the alias entity that the
        /// conditions above refer to. Callers append the WHERE and ORDER BY text. The NOLOCK hint
        /// lets these reads return uncommitted rows instead of waiting on locks.
        /// </summary>
        private static string _select = @"SELECT entity.[AuthorId],entity.[Color],entity.[Size],entity.[SourceParentId],entity.[Id] ,entity.[Name] ,entity.[Description] ,entity.[ParentId] ,entity.[Order] ,entity.[Type]
						  ,entity.[CustomerId] ,entity.[SendNotification] ,entity.[IconId]		
						  ,entity.[OwnerId],entity.[PatternId],entity.[Timestamp],entity.[IsDeleted], entity.[Hash], entity.[HasRights]
					  FROM [dbo].[DocumentDirectories] entity with(nolock) ";
    }
}
