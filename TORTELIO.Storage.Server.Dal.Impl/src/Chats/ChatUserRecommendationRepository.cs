/*
 * Stores chat contact recommendations per owner in the ChatUserRecommendations table and reads
 * them back joined with contact details. Save inserts new (OwnerId, ContactId) pairs and updates
 * still-enabled existing ones in one batch passed as a table-valued parameter. The SwitchOff
 * methods never delete rows; they set Enable to 0. Because every read filters on Enable=1 and Save
 * skips disabled rows, a switched-off pair stays hidden. ChatUserRecommendationData is the row
 * shape sent to Save, and its equality collapses duplicate pairs before they reach SQL.
 */
using System;
using System.Data;
using System.Linq;
using System.Collections.Generic;
using Dapper;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Contracts.Chat.Repositories;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Common.Extensions;

namespace TORTELIO.Storage.Server.Dal.Impl.Chats
{
	public sealed class ChatUserRecommendationRepository : RepositoryBase, IChatUserRecommendationRepository
    {
		/// <summary>
		/// Every query opens its connection through the base class, using the named connection
		/// constant.
		/// </summary>
		public ChatUserRecommendationRepository ():
            base (ConstsRepositories.R7StorageServerConnection)
        { }

        public void Save (List<ChatUserRecommendation> items)
        {
            // The insert only adds pairs with no existing row and records the new Ids in
            // @tableOut. The update then touches only existing rows that were not just inserted
            // and whose Enable is not 0. A disabled pair is therefore neither re-inserted nor
            // updated, so Save cannot turn it back on.
            var displayName = "\n\t\tDeclare @tableOut table(Id bigint);\n\n\t\tINSERT INTO [dbo].[ChatUserRecommendations]\n\t\t\t\t([OwnerId],[Name],[ContactId],[Enable],[UserId],[Type])\n\t\t\t\tOUTPUT inserted.[Id]\n\t\t\t\tINTO @tableOut\n\t\t\t\tSELECT t.[OwnerId],t.[Name],t.[ContactId],t.[Enable],t.[UserId],t.[Type]\n\t\t\t\tFROM @table t \n\t\t\t\tWHERE NOT EXISTS \n\t\t\t\t\t(SELECT Top 1 1 FROM [dbo].[ChatUserRecommendations] cur WITH(NOLOCK) \n\t\t\t  WHERE t.[OwnerId] =cur.[OwnerId] AND t.[ContactId]=cur.[ContactId])\n\n\t\t\tUPDATE [dbo].[ChatUserRecommendations] SET [Name]=t.[Name],[Enable]=t.[Enable],[UserId]=t.[UserId],[Type]=t.[Type]\n\t\t\t\tFROM [dbo].[ChatUserRecommendations] cur WITH(NOLOCK) \n\t\t\tJOIN @table t ON t.[OwnerId] =cur.[OwnerId] AND t.[ContactId]=cur.[ContactId]\n\t\t\tWHERE cur.Id NOT IN(SELECT Id FROM @tableOut) AND cur.[Enable] <> 0";

            using (IDbConnection connection = GetConnection ()) {
				var p = new DynamicParameters ();

				// Items whose UserId equals their OwnerId are dropped. The second Distinct uses
				// ChatUserRecommendationData equality, so two items for the same owner and contact
				// become one row, and the first one seen wins. The result becomes a table-valued
				// parameter of the named SQL table type.
				var paramValue = items.Distinct().Where(x=> !(x.UserId == x.OwnerId)).Select(x => new ChatUserRecommendationData
				{ 
                    Id = x.Id, 
                    Name = x.Name, 
                    UserId = x.UserId,
					Enable = x.Enable,
                    OwnerId = x.OwnerId, 
                    ContactId = x.ContactId, 
                    Type = x.RecommendationType
                }).Distinct().ToList().ToDataTable().AsTableValuedParameter("[dbo].[ChatUserRecommendationType]");
                
				p.Add("@table", paramValue);

				connection.Execute(displayName,p, commandType: CommandType.Text);
			}
        }

        /// <summary>
        /// Returns only enabled recommendations of one owner for the given contacts, each joined
        /// with its contact's Jid, Type, Position and Company.
        /// </summary>
        public List<ChatUserRecommendation> Get (long ownerId, List<long> contactIds)
        {
			// When FastAny reports no ids, the method returns null rather than an empty list, so
			// callers must handle null.
			if (!contactIds.FastAny ())
				return null;
			
			var param = contactIds.Select (x => new { Id = x }).ToDataTable().AsTableValuedParameter("[dbo].[BigintIdsTable]");

			var displayName = @"SELECT cur.[Id],cur.[OwnerId],cur.[ContactId],cur.[Name],cur.[Enable], cur.[Type] as RecommendationType
				,cur.[UserId],cur.[Timestamp], c.[Jid], c.[Type], c.[Position], c.[Company]
				FROM [dbo].[ChatUserRecommendations] cur with(nolock) 
				JOIN [dbo].[Contacts] c with(nolock) ON c.Id=cur.[ContactId]
				where cur.[OwnerId]=@OwnerId and cur.[Enable]=1 
                  and cur.[ContactId] IN (SELECT [Id] FROM @IdsTable)";

			using (IDbConnection connection = GetConnection()) {
				// The cur.[Type] column is aliased to RecommendationType so it does not clash with
				// the contact's c.[Type] when Dapper maps columns by name.
				return connection.Query<ChatUserRecommendation>(displayName, new { OwnerId = ownerId, IdsTable = param}, commandType: CommandType.Text).ToList();
			}
        }

        /// <summary>
        /// Pages through an owner's enabled recommendations. ExecPaging gets the column list
        /// separately from the query template, whose {0} placeholder marks where the columns go.
        /// </summary>
        public EnumerablePaging<ChatUserRecommendation> Get (GetPagingRecommendation request)
        {  
            using (var connection = GetConnection ())
            {
                return SqlHelper.ExecPaging<ChatUserRecommendation>(request.Paging,
					@"cur.[Id],cur.[OwnerId],cur.[ContactId],cur.[Name],cur.[Enable], cur.[Type] as RecommendationType
				                  ,cur.[UserId], cur.[Timestamp], c.[Jid], c.[Type], IsNull(u.[Type], 0) UserType, 
									c.[Email], c.[PhoneNumber], c.[BirthDate] ",
                    @"SELECT {0} FROM [dbo].[ChatUserRecommendations] cur with(nolock) 
				                          JOIN [dbo].[Contacts] c with(nolock) ON c.[Id]=cur.[ContactId]
                                          LEFT JOIN [dbo].[Users] u ON u.[ContactId] = c.[Id]
				                          where cur.[OwnerId]=@ownerId and cur.[Enable]=1 
                                          order by  case when ascii(cur.[Name]) between ascii('А')  and ascii('я') then ascii(cur.[Name])  else ascii(cur.[Name])+1000 end", 
                    connection,
                    new { ownerId = request.OwnerId });
            }
        }

		/// <summary>
		/// Wraps the single id in a list so it shares the query of GetByContacts.
		/// </summary>
		public List<ChatUserRecommendation> GetByContact (long contactId)
		{
			return GetByContacts (new List<long>{contactId});
			}

        /// <summary>
        /// Unlike the owner-scoped Get, this has no empty-list guard and returns enabled rows of
        /// every owner for the contacts, using the same first-letter ordering.
        /// </summary>
        public List<ChatUserRecommendation> GetByContacts (List<long> contactIds)
		{
			var param = contactIds.Select (x => new { Id = x }).ToDataTable ().AsTableValuedParameter ("[dbo].[BigintIdsTable]");
			var displayName = @"SELECT cur.[Id],cur.[OwnerId],cur.[ContactId],cur.[Name],cur.[Enable], cur.[Type] as RecommendationType,
				cur.[UserId],cur.[Timestamp], c.[Jid], c.[Type], c.[Position], c.[Company]
				FROM [dbo].[ChatUserRecommendations] cur with(nolock) 
				JOIN [dbo].[Contacts] c with(nolock) ON c.Id=cur.[ContactId]
				where cur.[ContactId] IN (SELECT [Id] FROM @IdsTable) 
                  AND cur.[Enable]=1 order by  case when ascii(cur.[Name]) between ascii('А')  and ascii('я') then ascii(cur.[Name])  else ascii(cur.[Name])+1000 end";

			using (IDbConnection connection = GetConnection ()) {
				return connection.Query<ChatUserRecommendation> (displayName, new { IdsTable = param }, commandType: CommandType.Text).ToList ();
			}
		}
        
		/// <summary>
		/// Renames every enabled recommendation that points at the user, across all owners.
		/// </summary>
		public void UpdateName (long userId, string name)
        {
			var displayName = @"UPDATE [dbo].[ChatUserRecommendations] SET [Name] = @Name
				where [UserId] = @UserId AND [Enable] = 1 ";
			using (IDbConnection connection = GetConnection()) {
				connection.Execute(displayName, new { UserId = userId, Name = name}, commandType: CommandType.Text);
			}
        }

        /// <summary>
        /// Single-contact form of the owner-scoped SwitchOff below.
        /// </summary>
        public void SwitchOff (long ownerId, long contactId)
		{
			SwitchOff (ownerId, new [] { contactId });
		}

		public void SwitchOff (long ownerId, IEnumerable<long> contactIds)
		{
			// Sets Enable to 0 only for this owner's rows, leaving other owners' recommendations
			// of the same contacts untouched.
			var displayName = @"UPDATE [dbo].[ChatUserRecommendations] SET [Enable]=0 
				WHERE [OwnerId]=@OwnerId AND [ContactId] in( SELECT [Id] FROM @IdsTable )";

			var param = contactIds.Select (x => new { Id = x }).ToDataTable ().AsTableValuedParameter ("[dbo].[BigintIdsTable]");

			using (IDbConnection connection = GetConnection()) {
				connection.Query(displayName, new { IdsTable = param, OwnerId = ownerId }, commandType: CommandType.Text);
			}
		}

        public void SwitchOff (IEnumerable<long> contactIds)
        {
            // Has no owner filter, so it disables the contacts' recommendations for every owner.
            var displayName = @"UPDATE [dbo].[ChatUserRecommendations] SET [Enable] = 0 
				WHERE [ContactId]  IN ( SELECT [Id] FROM @IdsTable ) ";
         
            var param = contactIds.Select (x => new { Id = x }).ToDataTable ().AsTableValuedParameter ("[dbo].[BigintIdsTable]");

			using (IDbConnection connection = GetConnection()) {
				connection.Query(displayName, new { IdsTable = param }, commandType: CommandType.Text);
			}
        }

		/// <summary>
		/// Matches on the recommended UserId instead of ContactId, still limited to one owner.
		/// </summary>
		public void SwitchOffByUser (long ownerId, IEnumerable<long> userIds)
		{
			var displayName = @"UPDATE [dbo].[ChatUserRecommendations] SET [Enable]=0 
				WHERE [OwnerId]=@OwnerId AND [UserId] in( SELECT [Id] FROM @IdsTable )";

			var param = userIds.Select (x => new { Id = x }).ToDataTable ().AsTableValuedParameter ("[dbo].[BigintIdsTable]");

			using (IDbConnection connection = GetConnection()) {
				connection.Query(displayName, new { IdsTable = param, OwnerId = ownerId }, commandType: CommandType.Text);
			}
		}
    }

    internal sealed class ChatUserRecommendationData
    {
        public long Id { get; set; }
        public long OwnerId { get; set; }
        public string Name { get; set; }
        public long ContactId { get; set; }
        public bool Enable { get; set; }
        public long? UserId { get; set; }
        public int Type { get; set; }

        /// <summary>
        /// Two rows are equal when ContactId and OwnerId match; Id, Name, Enable, UserId and Type
        /// are ignored. This is what lets Distinct in Save merge duplicate pairs.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == this)
                return true;

            var item = obj as ChatUserRecommendationData;
            if (item == null)
                return false;

            return ContactId == item.ContactId 
                && OwnerId == item.OwnerId;
        }

        public override int GetHashCode()
        {
            // Hashes the same two fields as Equals, so equal rows share a hash; ContactId 5 and
            // OwnerId 12 hash the string "5_12".
            return $"{ContactId}_{OwnerId}".GetHashCode();
        }
    }
}
