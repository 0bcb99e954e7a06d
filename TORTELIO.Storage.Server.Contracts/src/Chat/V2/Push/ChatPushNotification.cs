/*
 * Defines push notification payloads: a chat message push, a generic push with title, body and
 * routing ids, and a VoIP call push naming the room, call and participants. Participants are
 * reduced to a JID and a display name.
 */
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Contracts.Chat.V2.Push
{
	public class ChatPushNotification
	{
		/// <summary>
		/// Badge starts at 1 and Sound at "default" unless a caller sets them, while the other
		/// fields start null or false.
		/// </summary>
		public int Badge { get; set; } = 1;
		public string SenderName { get; set; }

		public string Sound { get; set; } = "default";

		public string Text { get; set; }

		public User Recipient { get; set; }

		public User Sender { get; set; }

		public string MessageId { get; set; }

		public string GroupJid { get; set; }

		public string ChatId { get; set; }

		public bool Encrypted { get; set; }
	}

	public class PushNotification
	{
		public string Title { get; set; }
		public string Body { get; set; }
		public string Sound { get; set; }
		public int Badge { get; set; }
		public bool Encrypted { get; set; }
		/// <summary>
		/// Timestamp is an int, not a DateTime, so the time travels as a whole number.
		/// </summary>
		public int Timestamp { get; set; }
		public string GroupUid { get; set; }
		public string MessageId { get; set; }
		public string ChatId { get; set; }

		public string SenderLogin { get; set; }

		public string SenderJid { get; set; }

		public PushNotificationType PushNotificationType { get; set; }
	}

	public class VoipPushNotification
	{
		public string RoomUid { get; set; }

		public string RoomTitle { get; set; }

		public string Body { get; set; }

		public string CallUid { get; set; }

		public TORTELIO.Storage.Server.Contracts.Chat.Entities.CallChatTypes Type { get; set; }

		public System.Collections.Generic.List<ParticipantShortInfo> Participants { get; set; }

		public PushNotificationType PushNotificationType { get; set; }
	}

	public class ParticipantShortInfo
	{
		public string Jid { get; set; }

		public string Name { get; set; }
	}
}
