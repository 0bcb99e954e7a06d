/*
 * Reads and writes the ChatUserRelations table through Dapper, over connections from
 * RepositoryBase. Each row pairs an OwnerId with a ContactId. Every method opens its own
 * connection and runs a single SQL text. List arguments reach SQL Server as table-valued
 * parameters of type BigintIdsTable or ChatUserRelationType. Every reader extends the shared
 * _select text and keeps only enabled rows, and most of them order by the first-character rule.
 * Writers match rows either by the (OwnerId, ContactId) pair or by Id, and Save upserts on that
 * pair.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Chat.Repositories;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Dal.Impl.Chats
{
    public sealed class ChatUserRelationsRepository : RepositoryBase, IChatUserRelationsRepository
    {
        public ChatUserRelationsRepository() : base(ConstsRepositories.R7StorageServerConnection)
        {
        }

        /// <summary>
        /// Upserts a batch keyed by (OwnerId, ContactId). The Id values of the incoming items are
        /// copied into the parameter, but the SQL never reads them.
        /// </summary>
        public void Save(List<ChatUserRelation> items)
        {

            // The INSERT adds only pairs that are not yet stored, and records their new Ids in
            // @tableOut. The UPDATE then skips those Ids, so rows inserted a moment earlier are
            // not rewritten. ISNULL keeps the stored Json whenever the incoming Json is null.
            // HoldTo, by contrast, is overwritten even with null.
            var sqlUpsert = @"
		Declare @tableOut table(Id bigint);

		INSERT INTO[dbo].[ChatUserRelations]
		([OwnerId],[Name],[ContactId],[Enable]
			   ,[State]
			   ,[UserId],[Json], [HoldTo])
			   OUTPUT inserted.[Id]
			   INTO @tableOut
			   SELECT t.[OwnerId],t.[Name],t.[ContactId],t.[Enable]
					,t.[State],t.[UserId]
					,t.[Json],t.[HoldTo]
				FROM @table t
				where not exists
					(SELECT Top 1 1 FROM[dbo].[ChatUserRelations] cur with(nolock)
			  where t.[OwnerId] = cur.[OwnerId] AND t.[ContactId]= cur.[ContactId])

			UPDATE[dbo].[ChatUserRelations] SET[Name]=t.[Name]
                       ,[Enable]=t.[Enable]
					   ,[State]=t.[State]
					   ,[UserId]=t.[UserId]
                       ,[Json] = ISNULL(t.[Json], cur.[Json])
					   ,[HoldTo]=t.[HoldTo]
FROM[dbo].[ChatUserRelations]
		cur with(nolock)
			JOIN @table t ON t.[OwnerId] =cur.[OwnerId] AND t.[ContactId]=cur.[ContactId]
			where cur.Id not IN(SELECT Id FROM @tableOut)";


            using var conn = GetConnection();
            var dynamicParameters = new DynamicParameters();
            // Distinct uses ChatUserRelationData equality, so when one pair appears several times
            // only its first item is kept. Without this step the INSERT could add the same pair
            // twice, because its NOT EXISTS check looks only at rows already in the table.
            var tvp = items
                .Select(x => new ChatUserRelationData()
                {
                    Id = x.Id, Name = x.Name, UserId = x.UserId, Json = x.Json, Enable = x.Enable,
                    OwnerId = x.OwnerId, ContactId = x.ContactId, State = (int)x.State, HoldTo = x.HoldTo
                }).Distinct().ToList().ToDataTable().AsTableValuedParameter("[dbo].[ChatUserRelationType]");
            dynamicParameters.Add("@table", tvp);
            conn.Execute(sqlUpsert, dynamicParameters, commandType: CommandType.Text);
        }


        /// <summary>
        /// Sets UserId on every relation that points at the user's contact and has no UserId yet.
        /// Rows that already carry a UserId keep it.
        /// </summary>
        public void SetUserId(Contracts.Models.User user)
        {
            using (IDbConnection conn = GetConnection())
            {
                string sQuery = @"UPDATE [dbo].[ChatUserRelations] SET [UserId]=@UserId
							  WHERE [ContactId] = @ContactId AND [UserId] IS NULL";
                // user.ContactId must have a value. Reading .Value on an empty nullable throws
                // InvalidOperationException.
                conn.Execute(sQuery, new { ContactId = user.ContactId.Value, UserId = user.Id });
            }
        }

        /// <summary>
        /// Shared head of every reader. The inner join adds Jid and Type from Contacts, and a
        /// relation with no matching contact row is dropped from the results.
        /// </summary>
        private static string _select = @"SELECT cur.[Id],cur.[OwnerId],cur.[ContactId],cur.[Name],
					cur.[Enable],cur.[State],cur.[UserId],cur.[Json],cur.[Timestamp],cur.[HoldTo], 
					c.[Jid], c.[Type]-- ,c.[Position], c.[Company]
				FROM [dbo].[ChatUserRelations] cur with(nolock) 
				JOIN [dbo].[Contacts] c with(nolock) ON c.Id=cur.[ContactId] ";

        public List<ChatUserRelation> GetPosState(long ownerId)
        {
            return GetPosState(new List<long> { ownerId });
        }

        /// <summary>
        /// Returns enabled relations with State above -1 for all the given owners. When FastAny
        /// finds no owner ids, it returns null rather than an empty list.
        /// </summary>
        public List<ChatUserRelation> GetPosState(List<long> ownerIds)
        {
            if (!ownerIds.FastAny())
            {
                return null;
            }

            var dataTable = ownerIds.Select(x => new { Id = x }).ToDataTable()
                .AsTableValuedParameter("[dbo].[BigintIdsTable]");

            // The ORDER BY puts names whose first character code lies between those of 'А' and 'я'
            // first, sorted by that code. Every other name gets 1000 added to its code, so it
            // sorts after them. For example, a code of 65 becomes 1065.
            var sQuery = _select + @"
				where cur.[Enable] = 1 AND cur.[OwnerId] IN (SELECT [Id] FROM @IdsTable) AND cur.[State]>-1 order by  case when ascii(cur.[Name]) between ascii('А')  and ascii('я') then ascii(cur.[Name])  else ascii(cur.[Name])+1000 end";

            using var conn = GetConnection();
            return conn.Query<ChatUserRelation>(sQuery, new { IdsTable = dataTable },
                    commandType: CommandType.Text)
                .ToList();
        }

        /// <summary>
        /// Returns every enabled relation of one owner, with no filter on State.
        /// </summary>
        public List<ChatUserRelation> Get(long ownerId)
        {
            var sQuery = _select + @"
				where cur.[Enable] = 1 AND cur.[OwnerId]=@ownerId  
					order by  case when ascii(cur.[Name]) between ascii('А')  and ascii('я') then ascii(cur.[Name])  else ascii(cur.[Name])+1000 end";
            using var conn = GetConnection();

            var obj = new DynamicParameters();
            obj.Add("@ownerId", ownerId);

            return conn.Query<ChatUserRelation>(sQuery, obj, commandType: CommandType.Text).ToList();
        }


        /// <summary>
        /// Passes null states, so no state filter applies. Returns null when no enabled relation
        /// exists for the pair.
        /// </summary>
        public ChatUserRelation Get(long ownerId, long contactId)
        {
            return Get(new List<long> { ownerId }, new List<long> { contactId }, null)
                .FirstOrDefault();
        }

        /// <summary>
        /// Filters by owners, by contacts and, optionally, by states.
        /// </summary>
        public List<ChatUserRelation> Get(List<long> ownerIds, List<long> contactIds,
            List<ChatUserRelationState> states)
        {
            var tableOwnerIds = ownerIds.Select(x => new { Id = x }).ToDataTable()
                .AsTableValuedParameter("[dbo].[BigintIdsTable]");


            // The state clause is added only when states has items. With null or empty states, no
            // state filtering happens.
            var sqlStates = states.FastAny() ? " AND cur.[State] IN (SELECT [Id] FROM @TableStates) " : "";

            // Built whenever states is not null, even when empty. When the clause above was
            // omitted, the query receives the table but never reads it.
            var tableStates = states != null
                ? states.Select(x => new { Id = (int)x }).ToDataTable().AsTableValuedParameter("[dbo].[BigintIdsTable]")
                : null;
            var tableContactIds = contactIds != null
                ? contactIds.Select(x => new { Id = (int)x }).ToDataTable()
                    .AsTableValuedParameter("[dbo].[BigintIdsTable]")
                : null;

            // The contact filter is always part of the query, so the result holds only rows whose
            // ContactId is in @IdContacts.
            var sQuery = _select + @"
				where cur.[Enable] = 1 
				  AND cur.[OwnerId] IN (SELECT [Id] FROM @IdsTable) 
				  " + sqlStates + @"
				  AND cur.[ContactId] IN (SELECT [Id] FROM @IdContacts) order by  case when ascii(cur.[Name]) between ascii('А')  and ascii('я') then ascii(cur.[Name])  else ascii(cur.[Name])+1000 end";

            using var conn = GetConnection();

            return conn.Query<ChatUserRelation>(sQuery, new { IdsTable = tableOwnerIds, TableStates = tableStates, IdContacts = tableContactIds },
                commandType: CommandType.Text).ToList();
        }

        /// <summary>
        /// Writes the state as its integer value to the row for this owner and contact. The UPDATE
        /// has no Enable condition, so disabled rows change too.
        /// </summary>
        public void UpdateState(long ownerId, long contactId, ChatUserRelationState state)
        {
            string sQuery = @"UPDATE [dbo].[ChatUserRelations] 
									SET [State] = @state
								WHERE OwnerId=@ownerId AND ContactId=@contactId	";
            using var conn = GetConnection();
            var obj = new DynamicParameters();
            obj.Add("@ownerId", ownerId);
            obj.Add("@contactId", contactId);
            obj.Add("@state", (int)state);

            conn.Execute(sQuery, obj);
        }
        /// <summary>
        /// Sets the same state for one owner across several contacts. An empty contactIds list
        /// matches no rows.
        /// </summary>
        public void UpdateState(long ownerId, List<long> contactIds, ChatUserRelationState state)
        {
            var dataTable = contactIds.Select(x => new { Id = x }).ToDataTable().AsTableValuedParameter("[dbo].[BigintIdsTable]");

            string sQuery = @"UPDATE [dbo].[ChatUserRelations] 
									SET [State] = @state
								WHERE [OwnerId] = @ownerId 
                                  AND [ContactId] IN ( SELECT [Id] FROM @IdsTable) ";
            using var conn = GetConnection();
            var obj = new DynamicParameters();
            obj.Add("@ownerId", ownerId);
            obj.Add("@IdsTable", dataTable);
            obj.Add("@state", (int)state);

            conn.Execute(sQuery, obj);
        }

        public void UpdateState(List<long> ownerId, long contactId, ChatUserRelationState state)
        {
            var dataTable = ownerId.Select(x => new { Id = x }).ToDataTable().AsTableValuedParameter("[dbo].[BigintIdsTable]");

            string sQuery = @"UPDATE [dbo].[ChatUserRelations] 
									SET [State] = @state
								WHERE [OwnerId] IN ( SELECT [Id] FROM @IdsTable) 
                                  AND [ContactId]  = @ContactId ";
            using var conn = GetConnection();
            var obj = new DynamicParameters();
            obj.Add("@ContactId", contactId);
            obj.Add("@IdsTable", dataTable);
            obj.Add("@state", (int)state);

            conn.Execute(sQuery, obj);
        }

        /// <summary>
        /// Sets or clears HoldTo for one owner-contact pair. Passing null stores NULL.
        /// </summary>
        public void Hold(long ownerId, long contactId, DateTime? holdTo)
        {
            string sQuery = @"UPDATE [dbo].[ChatUserRelations] 
									SET [HoldTo]=@holdTo
								WHERE OwnerId=@ownerId AND ContactId=@contactId";
            using var conn = GetConnection();
            var obj = new DynamicParameters();
            obj.Add("@ownerId", ownerId);
            obj.Add("@contactId", contactId);
            obj.Add("@holdTo", holdTo);

            conn.Execute(sQuery, obj);
        }

        /// <summary>
        /// Matches the row by Id and writes only State, Name, Enable and HoldTo. OwnerId,
        /// ContactId, UserId and Json stay as stored.
        /// </summary>
        public void Update(ChatUserRelation chatUserRelation)
        {
            string sQuery = @"UPDATE [dbo].[ChatUserRelations] 
									SET [State] = @state, Name=@name,Enable=@Enable,[HoldTo]=@HoldTo
								WHERE Id=@Id";
            using var conn = GetConnection();
            var obj = new DynamicParameters();
            obj.Add("@Id", chatUserRelation.Id);
            obj.Add("@name", chatUserRelation.Name);
            obj.Add("@Enable", chatUserRelation.Enable);
            obj.Add("@state", (int)chatUserRelation.State);
            obj.Add("@HoldTo", chatUserRelation.HoldTo);

            conn.Execute(sQuery, obj);
        }

        /// <summary>
        /// Null owner ids are skipped. Returns null when no owner id is non-null or when states has
        /// no items, so callers must handle null.
        /// </summary>
        public List<ChatUserRelation> Get(List<long?> ownerIds, List<ChatUserRelationState> states)
        {
            if (!ownerIds.FastAny(x => x != null) || !states.FastAny())
            {
                return null;
            }

            var table1 = ownerIds.Where(x => x != null).Select(x => new { Id = x.Value }).ToDataTable()
                .AsTableValuedParameter("[dbo].[BigintIdsTable]");
            var table2 = states.Select(x => new { Id = (int)x }).ToDataTable()
                .AsTableValuedParameter("[dbo].[BigintIdsTable]");

            var sQuery = _select + @"
				WHERE cur.[Enable] = 1 
                 AND cur.[OwnerId] IN (SELECT [Id] FROM @OwnerList) 
                 AND cur.[State] IN (SELECT [Id] FROM @IdsTable) order by  case when ascii(cur.[Name]) between ascii('А')  and ascii('я') then ascii(cur.[Name])  else ascii(cur.[Name])+1000 end";


            using var conn = GetConnection();
            var obj = new DynamicParameters();
            obj.Add("@OwnerList", table1);
            obj.Add("@IdsTable", table2);
            return conn.Query<ChatUserRelation>(sQuery, obj, commandType: CommandType.Text).ToList();
        }

        /// <summary>
        /// Returns enabled relations of one contact across all owners, in no set order. An empty
        /// states sequence leaves the IN list empty and yields an empty list.
        /// </summary>
        public List<ChatUserRelation> GetByContact(long contactId, IEnumerable<ChatUserRelationState> states)
        {
            // states is enumerated once here, and the materialized table is what gets sent to the
            // query.
            var table2 = states.Select(x => new { Id = (int)x }).ToDataTable()
                .AsTableValuedParameter("[dbo].[BigintIdsTable]");

            var sQuery = _select + @"
				WHERE cur.[Enable] = 1 AND cur.[ContactId] = @contactId 
                  AND cur.[State] IN (SELECT [Id] FROM @IdsTable)";


            using var conn = GetConnection();
            var obj = new DynamicParameters();
            obj.Add("@contactId", contactId);
            obj.Add("@IdsTable", table2);
            return conn.Query<ChatUserRelation>(sQuery, obj, commandType: CommandType.Text).ToList();
        }
    }
}
