using TORTELIO.Storage.Server.Contracts.Events;

namespace TORTELIO.Storage.Server.Contracts.Entities.Email
{
	/// <summary>
	/// Calendar invite found in a message. It ties the message and attachment to the CalDav uid and
	/// to the event detail.
	/// </summary>
	public class EventEmailInvite
	{
		/// <summary>
		/// Gets or sets the owner identifier.
		/// Кому предназначается письмо
		/// </summary>
		/// <value>The owner identifier.</value>
		public long OwnerId { get; set; }

		/// <summary>
		/// Gets or sets the message identifier.
		/// </summary>
		/// <value>The message identifier.</value>
		public long MessageId { get; set; }

		/// <summary>
		/// Id of the attachment that holds the calendar data.
		/// </summary>
		public long AttachmentId { get; set; }

		/// <summary>
		/// Gets or sets the uid event.
		/// External СalDav UID
		/// </summary>
		/// <value>The uid constant.</value>
		public string Uid { get; set; }

		/// <summary>
		/// Revision number of the invite, taken together with Uid.
		/// </summary>
		public int Sequence { get; set; }

		/// <summary>
		/// Gets or sets the method.
		/// </summary>
		/// <value>The method.</value>
		public int Method { get; set; }

		/// <summary>
		/// Event UICD
		/// </summary>
		/// <value>The event identifier.</value>
		public long EventDetailId { get; set; }

		/// <summary>
		/// Gets or sets the status.
		/// </summary>
		/// <value>The status.</value>
		public InviteItemStatus Status { get; set; }

		/// <summary>
		/// Raw calendar text of the invite.
		/// </summary>
		public string CalDavBody { get; set; }
	}
}
