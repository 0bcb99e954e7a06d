/*
 * Stores and reads chat rooms in the Chats table through Dapper, joining Users and Contacts so
 * that each room row carries its owner's Jid. Room saves that need a new invite link and link
 * regeneration share one lock, so picking an unused short link and writing it happen as one step
 * within this instance. Lookups by many uids or jids pass the list as a ListOfStrings table-valued
 * parameter, and paged queries go through SqlHelper.ExecPaging with a {0} placeholder for the
 * column list. Member rows are handled by the injected member repository: saved after a room
 * write, deleted after a matching room delete.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Chat.Entities;
using TORTELIO.Storage.Server.Contracts.Chat.Repositories;
using TORTELIO.Storage.Server.Contracts.Helpers;
using System;
using Dapper;
using TORTELIO.Storage.Server.Common.Extensions;

namespace TORTELIO.Storage.Server.Dal.Impl.Chats
{
	public sealed class ChatRoomRepository : RepositoryBase, IChatRoomRepository
	{
		private readonly IChatMemberRepository _chatMemberRepository;

		/// <summary>
		/// Guards the check-then-write of invite links. NewShortGuid confirms a link is free and
		/// the write must follow before another thread on this instance can pick the same value.
		/// Only Save without a link and GenerateLink take it.
		/// </summary>
		private readonly object _obj = new object();

		private readonly List<string> _callTypes = new List<string>
		{
			
			ChatRoomInfoTypesEnum.VideoCall.ToString(),
			ChatRoomInfoTypesEnum.VideoGroupCall.ToString(),
			ChatRoomInfoTypesEnum.Call.ToString(),
			ChatRoomInfoTypesEnum.GroupCall.ToString()
		};

		public ChatRoomRepository(IChatMemberRepository chatMemberRepository) : base(ConstsRepositories.R7StorageServerConnection)
		{
			_chatMemberRepository = chatMemberRepository;
		}

		public void Save(ChatRoomInfo item)
		{
			// Only a room with no link gets a generated one. A caller-supplied link is written as
			// given, with no uniqueness check.
			if (string.IsNullOrEmpty(item.InviteLink))
			{
				lock (_obj)
				{
					item.InviteLink = NewShortGuid();
					SaveInternal(item);
				}
			}
			else
			{
				SaveInternal(item);
			}
		}

		/// <summary>
		/// Replaces the link of the room with this uid. If no row matches, the UPDATE changes
		/// nothing but the new link is still returned.
		/// </summary>
		public string GenerateLink(string groupUid)
		{
			lock (_obj)
			{
				var link = NewShortGuid();
				UpdateLinkInternal(groupUid, link);

				return link;
			}
		}

		private void UpdateLinkInternal(string groupUid, string inviteLink)
		{
			using (var connection = GetConnection())
			{
				const string query = @"UPDATE  [dbo].[Chats]  SET [InviteLink] =@InviteLink
						WHERE [GroupUid] = @GroupUid";

				connection.Execute(query, new
				{
					GroupUid = groupUid,
					InviteLink = inviteLink
				});
			}
		}

		public ChatRoomInfo GetByLink(string inviteLink)
		{
			// Null or empty input returns null without a query. NewShortGuid reads null as "link
			// is free".
			if (string.IsNullOrEmpty(inviteLink)) return null;

			using (var connection = GetConnection())
			{
				// The case-sensitive collation makes links that differ only in letter case not
				// match each other.
				var query = "SELECT TOP 1 " + selectQuery + @"
						WHERE cm.[InviteLink] COLLATE Cyrillic_General_CS_AS = @InviteLink  ";

				return connection.Query<ChatRoomInfo>(query,
					new
					{
						InviteLink = inviteLink
					}).FirstOrDefault();
			}
		}

		/// <summary>
		/// Retries until the link is non-empty and GetByLink finds no room with it. Each attempt
		/// costs one query.
		/// </summary>
		private string NewShortGuid()
		{
			string inviteLink;
			do
			{
				inviteLink = Guid.NewGuid().ToShortGuid();
			}
			while (string.IsNullOrEmpty(inviteLink) || GetByLink(inviteLink) != null);
			return inviteLink;
		}

		private void SaveInternal(ChatRoomInfo item)
		{
			// INSERT ... SELECT with NOT EXISTS turns a second insert for an existing GroupUid
			// into a silent no-op. The new Id is not read back into item.
			var query = @"INSERT INTO [dbo].[Chats]
           ([GroupUid]
           ,[Type]
           ,[Title]
           ,[Description]
           ,[Photo]
           ,[InviteLink]
           ,[PinnedMessage]
           ,[OwnerId]           
           ,[Password]
		   ,[Json]
		   ,[ChatSetting])
     SELECT 
           @GroupUid
           ,@Type
           ,@Title
           ,@Description
           ,@Photo
           ,@InviteLink
           ,@PinnedMessage
           ,@OwnerId           
           ,@Password
		   ,@Json
           ,@ChatSetting
				  WHERE Not EXISTS(SELECT TOP 1 1 FROM [dbo].[Chats] c with(nolock) where c.[GroupUid]=@GroupUid)";
			// A positive Id switches to an UPDATE by Id that leaves GroupUid and OwnerId
			// unchanged.
			if (item.Id > 0)
				query = @"UPDATE [dbo].[Chats] SET [Type]=@Type,[Title]=@Title,[Description]=@Description,[Photo]=@Photo,[InviteLink]=@InviteLink,[PinnedMessage]=@PinnedMessage,[Password]=@Password,[Json]=@Json,[ChatSetting]=@ChatSetting
				  WHERE [Id]=@Id";
			using (var connection = GetConnection())
			{
				connection.Execute(query, new
				{
					item.GroupUid,
					Type = item.Type.ToString(),
					item.Id,
					item.Description,
					item.Title,
					item.IsEnabled,
					item.OwnerId,
					item.Password,
					item.Photo,
					item.PinnedMessage,
					item.InviteLink,
					item.Json,
					item.ChatSetting
				},
					commandTimeout: 300);
			}
			// Members are saved after the room write even when the insert was skipped as a
			// duplicate.
			if (item.Members.FastAny())
				_chatMemberRepository.Save(item.Members);
		}

		public List<ChatRoomInfo> Get(IEnumerable<string> groupUid)
		{

			// Empty uids are dropped. Anonymous types compare by value, so Distinct collapses
			// repeats: ["a", "", "a", "b"] becomes a table with rows a and b.
			var ids = groupUid.Where(x => !string.IsNullOrEmpty(x))
				.Select(x => new { Id = x })
				.Distinct()
				.ToDataTable()
				.AsTableValuedParameter("[dbo].[ListOfStrings]");

			var query = @"SELECT " + selectQuery + @"
						WHERE cm.[GroupUid] IN (SELECT [Id] FROM @TableIds) 
						";
							
			using (var connection = GetConnection())
			{
				return connection.Query<ChatRoomInfo>(query, new { TableIds = ids }, commandTimeout: 300).ToList();
			}
		}

		/// <summary>
		/// An empty or unknown uid yields an empty list, so FirstOrDefault returns null.
		/// </summary>
		public ChatRoomInfo Get(string groupUid)
		{
			var result = Get(new[] { groupUid });
			return result == null ? null : result.FirstOrDefault();
		}

		public ChatRoomInfo Get(long id)
		{
			var query = "SELECT " + selectQuery + @"
						WHERE cm.[Id]=@id";
			using (var connection = GetConnection())
			{
				return connection.Query<ChatRoomInfo>(query, new { id }, commandTimeout: 300).FirstOrDefault();
			}
		}

		/// <summary>
		/// Matches cu.[Jid], the Users row joined on OwnerId. It therefore returns rooms this user
		/// owns, not rooms they are a member of.
		/// </summary>
		public List<ChatRoomInfo> GetByUserJid(string jid)
		{
			var query = $@"SELECT {selectQuery}
						WHERE cu.[Jid]=@jid";
			using (var connection = GetConnection())
			{
				return connection.Query<ChatRoomInfo>(query, new { jid }, commandTimeout: 300).ToList();
			}
		}

		/// <summary>
		/// Like the single-jid overload, it returns rooms owned by any of the jids, restricted to
		/// one type. Type is compared by its enum name, the same form SaveInternal writes.
		/// </summary>
		public List<ChatRoomInfo> GetByUserJid(IEnumerable<string> jid, ChatRoomInfoTypesEnum type)
		{

			var ids = jid.Where(x => !string.IsNullOrEmpty(x))
					.Select(x => new { Id = x })
					.Distinct()
					.ToDataTable()
					.AsTableValuedParameter("[dbo].[ListOfStrings]");
			var query = @"SELECT cm.[Id]
						  ,cm.[GroupUid]
						  ,cm.[Type]
						  ,cm.[Title]
						  ,cm.[Description]
						  ,cm.[Photo]
						  ,cm.[InviteLink]
						  ,cm.[PinnedMessage]
						  ,cm.[OwnerId]
						  ,cm.[Created]
						  ,cm.[Password]
						  ,cm.[LastActivityDate]
						  ,c.[Jid] as OwnerJid
						  ,cm.[Json]
						  ,cm.[ChatSetting]
						FROM [dbo].[Contacts] c WITH(NOLOCK) 
						INNER JOIN [dbo].[Users] cu WITH(NOLOCK)  ON c.[Id]=cu.[ContactId]
						INNER JOIN  [dbo].[Chats]  cm WITH(NOLOCK)  ON cu.[Id]=cm.[OwnerId]
						WHERE cu.[Jid] IN (SELECT [Id] FROM @TableIds)
                          AND cm.[Type] = @Type";
			using (var connection = GetConnection())
			{
				return connection.Query<ChatRoomInfo>(query, new { TableIds = ids, Type = type.ToString()}, commandTimeout: 300).ToList();
			}
		}

		public EnumerablePaging<ChatRoomInfo> GetByUserId(ChatGetByUserIdRequest request)
		{
			// A null GroupType leaves ids null and adds no type filter. A non-empty one restricts
			// Type to the listed names.
			var ids = request.GroupType?.Select(x => new { Id = x })
				.Distinct()
				.ToDataTable()
				.AsTableValuedParameter("[dbo].[ListOfStrings]");
			// In the subquery below, the alias cm refers to ChatMembers, shadowing the outer Chats
			// alias. The result is every room the user belongs to, newest created first.
			var typeQuery = request.GroupType.FastAny() ? "  AND cm.[Type] in (SELECT [Id] FROM  @TableIds)  " : string.Empty;

			using (var connection = GetConnection())
			{
				return SqlHelper.ExecPaging<ChatRoomInfo>(request.Paging, @" cm.[Id]
					, cm.[GroupUid]
					, cm.[Type]
					, cm.[Title]
					, cm.[Description]
					, cm.[Photo]
					, cm.[InviteLink]
					, cm.[PinnedMessage]
					, cm.[OwnerId]
					, cm.[Created]
					, cm.[Password]
					, cm.[LastActivityDate]
					, c.[Jid] as OwnerJid
					, cm.[Json]
					, cm.[ChatSetting]",
					@" SELECT {0}  FROM [dbo].[Chats] cm WITH(NOLOCK) 
						INNER JOIN [dbo].[Users] cu WITH(NOLOCK)  ON cu.Id=cm.OwnerId
						INNER JOIN [dbo].[Contacts] c WITH(NOLOCK)  ON c.[Id]=cu.[ContactId]
						WHERE cm.[GroupUid] in(SELECT DISTINCT cm.[GroupUid]
												FROM [dbo].[ChatMembers] cm WITH(NOLOCK) 
												WHERE cm.[UserId]=@UserId) 
					" + typeQuery + @"
                   ORDER BY  cm.[Created] DESC
                   ",
					connection,
					new
					{
						request.UserId,
						TableIds = ids
					});
			}
		}

		/// <summary>
		/// Returns call rooms that UserJid is in and that contain at least one of Jids, ordered by
		/// when UserJid joined.
		/// </summary>
		public EnumerablePaging<ChatRoomInfo> GetRoomUidsByParticipantJids(GetCallRoomsByParticipantJidsRequest request)
		{
			var ids = request.Jids.Where(x => !string.IsNullOrEmpty(x))
				.Select(x => new { Id = x })
				.Distinct()
				.ToDataTable()
				.AsTableValuedParameter("[dbo].[ListOfStrings]");
			// Id, OwnerJid and Json are not selected, so those properties stay at their defaults
			// in the results.
			const string fields = @"[a].[GroupUid],
							b.[Type], 
							b.[Title],
							b.[Description],
							b.[Photo], 
							b.[InviteLink], 
							b.[PinnedMessage], 
							b.[OwnerId], 
							b.[Created], 
							b.[Password], 
							b.[LastActivityDate], 
							b.[ChatSetting]";
			using (var connection = GetConnection())
			{
				return SqlHelper.ExecPaging<ChatRoomInfo>(request.Paging, fields,
					@"	SELECT {0} 
									FROM [dbo].[ChatMembers] a WITH(NOLOCK)
								INNER JOIN [dbo].[Chats] b ON
								a.[GroupUid] = b.[GroupUid]
									WHERE a.[Jid] = @userJid AND a.[GroupUid] IN 
								(SELECT c.[GroupUid] 
									FROM [dbo].[ChatMembers]  c WITH (NOLOCK)
									WHERE c.[Jid] IN (SELECT Id FROM @tableIds)) 
									AND b.[Type] IN ('call', 'groupcall', 'videocall', 'videogroupcall')
								ORDER BY a.[Joined] DESC", connection, new
				{
					userJid = request.UserJid,
					tableIds = ids
				});
			}
		}

		/// <summary>
		/// The delete matches only when ownerId owns the room, so a non-owner's call deletes
		/// nothing.
		/// </summary>
		public void Delete(string groupUid, long ownerId)
		{
			const string query = @"DELETE  FROM [dbo].[Chats] WHERE [OwnerId]=@ownerId AND [GroupUid]=@groupUid";
			int deleted;
			using (var connection = GetConnection())
			{
				deleted = connection.Execute(query, new
				{
					ownerId,
					groupUid
				},
				commandTimeout: 300);
			}
			// Members are deleted by GroupUid only when the room delete matched a row.
			if (deleted > 0)
				_chatMemberRepository.Delete(groupUid);
		}

		/// <summary>
		/// Membership is answered entirely by the member repository.
		/// </summary>
		public bool IsMember(string groupUid, long userId)
		{
			return _chatMemberRepository.IsMember(groupUid, userId);
		}

		/// <summary>
		/// Sets LastActivityDate to the server's UTC time for every listed room. Unlike the
		/// lookups, empty or null uids are not filtered out here.
		/// </summary>
		public void UpdateLastActivity(List<string> groupUids)
		{
			const string query = @"UPDATE [dbo].[Chats] SET [LastActivityDate] =getutcdate() WHERE [GroupUid] IN (SELECT ID FROM @table)";
			var vtp = groupUids.Distinct().Select(x => new { Id = x })
				.Distinct()
				.ToDataTable()
				.AsTableValuedParameter("[dbo].[ListOfStrings]");

			using (var connection = GetConnection())
			{
				connection.Execute(query, new { table = vtp }, commandTimeout: 300);
			}
		}

		/// <summary>
		/// Shared column list and FROM clause, and callers append their own WHERE. Because the
		/// joins are inner, a room whose owner has no Users or Contacts row is not returned by the
		/// lookups built on it, GetByLink included.
		/// </summary>
		private static string selectQuery = @"cm.[Id]
						  ,cm.[GroupUid]
						  ,cm.[Type]
						  ,cm.[Title]
						  ,cm.[Description]
						  ,cm.[Photo]
						  ,cm.[InviteLink]
						  ,cm.[PinnedMessage]
						  ,cm.[OwnerId]
						  ,cm.[Created]
						  ,cm.[Password]
						  ,cm.[LastActivityDate]
						  ,c.[Jid] as OwnerJid
						  ,cm.[Json]
						  ,cm.[ChatSetting]
						FROM [dbo].[Chats]  cm WITH(NOLOCK) 
						INNER JOIN [dbo].[Users] cu WITH(NOLOCK)  ON cu.[Id]=cm.[OwnerId]
						INNER JOIN [dbo].[Contacts] c WITH(NOLOCK)  ON c.[Id]=cu.[ContactId]";
	}
}
