namespace TORTELIO.Dialogs.Service.Data
{
	// Ссылка на участника чата без профиля: маршрутизация событий.
	public sealed class ChatMemberRef
	{
		public long ChatId { get; set; }

		/// <summary>
		/// One row per member per chat, used to pick event recipients.
		/// </summary>
		public long UserId { get; set; }
	}
}
