/*
 * Profile update for one member of one group. Either nullable permission flag may be left without
 * a value.
 */
namespace TORTELIO.Storage.Server.Contracts.Chat.Entities
{
	public class ChatMemberUpdateProfile
	{
		public bool? CanSendMessages { get; set; }

		public bool? CanSendNotification { get; set; }

		public string UserJid { get; set; }

		public string GroupUid { get; set; }
	}
}
