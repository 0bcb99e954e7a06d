/*
 * Membership of one user in one chat group. The user is named by UserId and Jid and the group by
 * GroupUid, with send permissions, an admin flag, a role string and an int state.
 */
using System;

namespace TORTELIO.Storage.Server.Contracts.Chat.Entities
{
	public class ChatMember
	{
		/// <summary>
		/// New members start able to send messages and notifications, with Roles set to "none" and
		/// State set to the int value of ChatMemberStates.RequestToAdd. IsEnabled and IsAdmin stay
		/// false.
		/// </summary>
		public ChatMember()
		{
			CanSendMessages = true;
			CanSendNotification = true;
			Roles = "none";
			State = (int)ChatMemberStates.RequestToAdd;
		}

		public long Id { get; set; }

		public string GroupUid { get; set; }

		public string Jid { get; set; }

		public DateTime Joined { get; set; }

		public DateTime? UntilDate { get; set; }

		public bool IsEnabled { get; set; }

		public bool CanSendMessages { get; set; }

		public bool CanSendNotification { get; set; }

		public long UserId { get; set; }

		public long ContactId { get; set; }

		public string Name { get; set; }

		public string Login { get; set; }

		public bool IsAdmin { get; set; }

		public string Roles { get; set; }

		public int State { get; set; }

		public int Type { get; set; }
	}
}
