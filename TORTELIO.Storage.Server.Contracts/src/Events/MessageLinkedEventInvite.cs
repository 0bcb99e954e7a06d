using TORTELIO.Storage.Server.Contracts.Entities.Email;

namespace TORTELIO.Storage.Server.Contracts.Events
{
	/// <summary>
	/// Pairs an invitation email with the raw calendar text taken from it.
	/// </summary>
	public class MessageLinkedEventInvite
	{
		public MessageLinkedEventInvite ()
		{
		}

		/// <summary>
		/// Письмо с приглашением
		/// </summary>
		public EmailMessage EmailMessage { get; set; }

		/// <summary>
		/// Содержимое календарного приглашения
		/// </summary>
		public string CalDavBody { get; set; }
	}
}
