/*
 * Admin flag for one member, named by jid, in one group; IChatMemberRepository.UpdateRole takes
 * lists of these.
 */
namespace TORTELIO.Storage.Server.Contracts.Chat.Entities
{
	public class ChatMemberRole
	{
		public string GroupUid { get; set; }

		public string MembersJid { get; set; }

		public bool IsAdmin { get; set; }
	}
}
