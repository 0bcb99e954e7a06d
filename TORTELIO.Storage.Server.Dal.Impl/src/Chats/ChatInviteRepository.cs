/*
 * Reads and records chat invitations in the ChatInvite table, each query running on its own Dapper
 * connection. Get lists a contact's invites, and Save inserts a batch through a table-valued
 * parameter while skipping pairs already stored.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using TORTELIO.Storage.Server.Contracts.Chat.Repositories;

namespace TORTELIO.Storage.Server.Dal.Impl.Chats
{
	public class ChatInviteRepository : RepositoryBase, IChatInviteRepository
	{
		public ChatInviteRepository() : base(ConstsRepositories.R7StorageServerConnection)
		{
		}

		/// <summary>
		/// The inner joins drop any invite whose GroupUid has no Chats row or whose chat owner has
		/// no Users row.
		/// </summary>
		public List<ChatInviteEntity> Get(long contactId)
		{
			var query = @"SELECT i.[GroupUid], i.[ContactId], i.[Invited], i.[OwnerUserId] 
						FROM [dbo].[ChatInvite]  i WITH(NOLOCK)
						INNER JOIN [dbo].[Chats] c WITH(NOLOCK)  on c.[GroupUid] = i.[GroupUid]
						INNER JOIN [dbo].[Users] cu WITH(NOLOCK)  ON cu.[Id] = c.[OwnerId]
						WHERE i.[ContactId] = @ContactId ";

			using (var db = GetConnection())
			{
				return db.Query<ChatInviteEntity>(query,
					new {ContactId = contactId},
					commandType: CommandType.Text).ToList();
			}
		}

		/// <summary>
		/// A null list does nothing. Rows repeated within the batch collapse through DISTINCT, and
		/// a (GroupUid, ContactId) pair already stored is skipped, so an existing invite keeps its
		/// original OwnerUserId. Invited is not set here.
		/// </summary>
		public void Save(List<ChatInviteEntity> request)
		{
			if (request == null)
				return;

			var idsTableParam = request.Select(x => new
				{
					x.GroupUid,
					x.ContactId,
					x.OwnerUserId
				})
				.ToDataTable()
				.AsTableValuedParameter("[dbo].[ChatInviteType]");

			var sql = @"INSERT INTO [dbo].[ChatInvite]
                               ([GroupUid], [ContactId], [OwnerUserId] )
                          SELECT DISTINCT t.GroupUid, t.ContactId, t.OwnerUserId 
                          FROM @IdsTable t
						  WHERE NOT EXISTS (SELECT [GroupUid] FROM [dbo].[ChatInvite] i WITH(NOLOCK)
                                           WHERE i.[GroupUid] = t.GroupUid AND i.[ContactId] = t.ContactId ) ";

			using (var db = GetConnection())
			{
				db.Execute(sql, new
				{
					IdsTable = idsTableParam
				}, commandType: CommandType.Text);
			}
		}
	}
}
