namespace TORTELIO.Storage.Server.Contracts.Entities.Email
{
	/// <summary>
	/// почтовый ярлык, она же тэг
	/// </summary>
	public sealed class EmailLabel
	{
		/// <summary>
		/// Label id; Labels on messages refer to it.
		/// </summary>
		public long Id { get; set; }

		/// <summary>
		/// Name and Hash are stored as given.
		/// </summary>
		public string Name { get; set; }

		public string Hash { get; set; }

		/// <summary>
		/// RGB
		/// </summary>
		/// <value>The color.</value>
		public string Color { get; set; }

		/// <summary>
		/// Идентификатор пользователя. Если TNULL, то данный тэг
		//  является общедоступным, чиатть может право не каждый
		/// </summary>
		/// <value>The owner identifier.</value>
		public long? OwnerId { get; set; }
	}
}
