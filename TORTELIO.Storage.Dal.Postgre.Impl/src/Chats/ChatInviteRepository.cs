/*
 * Reads and writes chat invitations in the ChatInvite table through Dapper, opening a fresh
 * connection for each call.
 */
using System.Collections.Generic;
using Dapper;
using TORTELIO.Storage.Server.Contracts.Chat.Repositories;

using System.Linq;
using TORTELIO.Storage.Server.Dal;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Chats
{
	public class ChatInviteRepository : RepositoryBase, IChatInviteRepository
	{

		public ChatInviteRepository (IConnectionProvider connectionProvider)
			: base (connectionProvider, ConstsRepositories.R7StorageServerConnection)
		{
		}

		public List<ChatInviteEntity> Get (long contactId)
		{
			using (var con = GetConnection ()) {
				// The inner joins to Chats and to the chat owner's Users row exclude invites whose
				// chat or owner has no row.
				return con.Query<ChatInviteEntity> (
					@"SELECT i.""GroupUid"", i.""ContactId"", i.""Invited"", i.""OwnerUserId"" FROM public.""ChatInvite"" " +
					@" AS i INNER JOIN public.""Chats""" +
					@" AS c   on c.""GroupUid"" = i.""GroupUid"" " +
					@"INNER JOIN public.""Users"" AS cu   " +
					@"ON cu.""Id"" = c.""OwnerId""" +
					@"WHERE i.""ContactId"" = :ContactId ", new {
						ContactId = contactId,
					}).ToList ();
			}
		}

		public void Save (List<ChatInviteEntity> request)
		{
			// A null request does nothing. An empty list still runs the insert with empty arrays
			// and adds no rows.
			if (request == null)
				return;
			
			
			using (var con = GetConnection ()) {
				// DISTINCT removes duplicate triples within the batch, and NOT EXISTS skips group
				// and contact pairs already stored. Two entries for the same pair with different
				// owners would both pass.
				con.Execute (
					"INSERT INTO public.\"ChatInvite\" " +
					" (\"GroupUid\", \"ContactId\", \"OwnerUserId\" ) " +
					" SELECT DISTINCT t.\"GroupUid\", t.\"ContactId\", t.\"OwnerUserId\" " +
					" FROM unnest(:GroupUids, :ContactIds, :OwnerUserIds) AS t(\"GroupUid\", \"ContactId\", \"OwnerUserId\") " +
					" WHERE NOT EXISTS (SELECT \"GroupUid\" FROM public.\"ChatInvite\" AS i " +
					"  WHERE i.\"GroupUid\" = t.\"GroupUid\" AND i.\"ContactId\" = t.\"ContactId\" ) ", new {
						GroupUids = request.Select (x => x.GroupUid).ToArray (),
						ContactIds = request.Select (x => x.ContactId).ToArray (),
						OwnerUserIds = request.Select (x => x.OwnerUserId).ToArray (),
					});
			}
		}
	}
}
