/*
 * Membership store for chat groups. Members are found either by numeric user id or by jid string,
 * and the store offers paged reads, deletes, and updates to roles, profiles, states and
 * until-dates.
 */
using System;
using System.Collections.Generic;
using TORTELIO.Storage.Server.Common.Extensions;
using TORTELIO.Storage.Server.Contracts.Chat.Entities;
using TORTELIO.Storage.Server.Contracts.Chat.V2;

namespace TORTELIO.Storage.Server.Contracts.Chat.Repositories
{
    public interface IChatMemberRepository
	{
		void Save (List<ChatMember> items);

		void SaveWithUpdate (List<ChatMember> items);

		/// <summary>
		/// A single string argument binds to this overload, not to the IEnumerable&lt;string&gt;
		/// one, because string is not an IEnumerable&lt;string&gt;; paging is optional.
		/// </summary>
		EnumerablePaging<ChatMember> Get (string groupUid, QueryPaging paging = null);

		EnumerablePaging<ChatMember> Get (IEnumerable<string> groupUid, QueryPaging paging = null);

		bool IsMember (string groupUid, long userId);

		/// <summary>
		/// DeleteMember has overloads taking a user id, a jid or a jid list; a List&lt;string&gt;
		/// argument picks the list overload.
		/// </summary>
		void DeleteMember (string groupUid, long userId);

		void Delete (string groupUid);

		void DeleteMember (string groupUid, string jid);

		void DeleteMember (string groupUid, IEnumerable<string> membersJid);

		IEnumerable<ChatMember> GetByJid (string userJid);

		IEnumerable<ChatMember> GetById (long userId);

		ChatMember Get (string groupUid, long userId);

		bool IsAdmin (string groupUid, long userId);

		void UpdateRole (List<ChatMemberRole> items);

		void UpdateProfile (ChatMemberUpdateProfile request);

		void UpdateState (ChatMember member, ChatMemberStates state);

		/// <summary>
		/// Get(groupUid, null) won't compile, because the QueryPaging, string and
		/// List&lt;string&gt; second parameters all accept null.
		/// </summary>
		ChatMember Get (string groupUid, string jid);

		IEnumerable<ChatMember> Get (string groupUid, List<string> jids);

		void SetUntilDate (string groupUid, IEnumerable<string> jids, DateTime untilDate);
	}
}
