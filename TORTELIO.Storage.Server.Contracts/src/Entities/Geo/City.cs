namespace TORTELIO.Storage.Server.Contracts.Entities.Geo
{
	/// <summary>
	/// City or Village etc
	/// </summary>
	public sealed class City
	{
		/// <summary>
		/// City id. LocalName is filled only for display and never replaces this id.
		/// </summary>
		public long Id { get; set; }
		/// <summary>
		/// Не имеет идентификатора. На сервере можно установить, если требуется передать на клиент только инфо для локализации
		/// </summary>
		public string LocalName{ get; set; }

		/// <summary>
		/// Name and Hash are stored as given; this class does not derive one from the other.
		/// </summary>
		public string Name { get; set; }
		public string Hash { get; set; }

		/// <summary>
		/// Extra city data as a JSON string.
		/// </summary>
		public string Json { get; set; }

	}
}
