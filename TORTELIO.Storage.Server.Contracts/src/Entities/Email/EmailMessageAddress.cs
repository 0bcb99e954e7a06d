namespace TORTELIO.Storage.Server.Contracts.Entities.Email
{
	/// <summary>
	/// Адрес пользователя
	/// </summary>
	public sealed class EmailMessageAddress
	{
        /// <summary>
		/// Человеческое имя
		/// </summary>
		/// <value>The name.</value>
		public string Name { get; set; }

		/// <summary>
		/// Email адрес
		/// </summary>
		/// <value>The address.</value>
		public string Address { get; set; }

		/// <summary>
		/// Example: Name "Ann", Address "a@b" gives "\"Ann\" &lt;a@b&gt;". With no name, only the
		/// address is returned.
		/// </summary>
		public override string ToString()
		{
			return string.IsNullOrEmpty (Name) ? Address : "\"" + Name + "\" <" + Address + ">";
		}

		/// <summary>
		/// Не лучшим образом передает Имя и Email адрес
		/// </summary>
		/// <returns>The parse.</returns>
		/// <param name="value">Value.</param>
		public static EmailMessageAddress Parse(string value)
		{

			// The whole input is kept as the address when no single '<' is found.
			var address = new EmailMessageAddress 
			{
				Address = value
			};

			// Throws on null input. With more than one '<', the name is not split out.
			var items = value.Split ("<", System.StringSplitOptions.None);
			if (items.Length == 2)
			{
				// Drops everything after '>', but only in the sense that brackets are removed;
				// text after '>' stays in the address.
				var address_ = items [1].Replace ("<", "").Replace (">", "");
				address.Address = address_;

				// Quotes are removed, but spaces stay, e.g. "\"Ann\" " gives "Ann ".
				var name = items [0].Replace ("\"", "");
				address.Name = name;
			}
			return address;
		}

	}
}
