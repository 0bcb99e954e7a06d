namespace TORTELIO.Storage.Server.Contracts.Entities.Geo
{
	public sealed class Country
	{
		/// <summary>
		/// Country id; LocalName is for transfer only.
		/// </summary>
		public long Id { get; set; }
		/// <summary>
		/// Локализированное наименование, только для передачи данных. Идентификатор его не заменяет
		/// </summary>
		public string LocalName { get; set; }
		/// <summary>
		/// Name, Hash and Json are stored as given, with no checks in this class.
		/// </summary>
		public string Name { get; set; }
		public string Hash { get; set; }
		public string Json { get; set; }
	}
}
