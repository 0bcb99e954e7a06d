namespace TORTELIO.Storage.Server.Contracts.Entities
{
	/// <summary>
	/// One entry of a catalog, with its name, id and a count. Type says which catalog it comes
	/// from, so equal ids from different catalogs can be told apart.
	/// </summary>
	public sealed class CatalogValue
	{
		/// <summary>
		/// Gets or sets the name.
		/// </summary>
		/// <value>The name.</value>
		public string Name { get; set; }

		/// <summary>
		/// Gets or sets the identifier.
		/// </summary>
		/// <value>The identifier.</value>
		public long Id { get; set; }

		/// <summary>
		/// Gets or sets the count.
		/// </summary>
		/// <value>The count.</value>
		public int Count { get; set; }

		/// <summary>
		/// Гетерогенность строки. Если TRUE - то является ролью, поэтому удалять нельзя.
		/// </summary>
		/// <value><c>true</c> if this instance is removable; otherwise, <c>false</c>.</value>
		public bool? IsRemovable { get; set; }

		/// <summary>
		/// Тип из какого справочника, для идентификации
		/// </summary>
		public int? Type { get; set; }
	}
}
