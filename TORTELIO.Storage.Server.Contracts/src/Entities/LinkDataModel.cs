using System;

namespace TORTELIO.Storage.Server.Contracts.Entities
{
	/// <summary>
	/// Link data returned to the client. Jwt is filled only in the reply to a password request, and
	/// TempUid only for anonymous users.
	/// </summary>
	public sealed class LinkDataModel
	{
		public string Url { get; set; }

		public string InternalUrl { get; set; }

		public string Uid { get; set; }

		/// <summary>
		/// Gets or sets the temporary uid. Empty if IsAnonymous == false
		/// Временный Идентификатор для анонимных пользователей
		/// </summary>
		/// <value>The temporary uid.</value>
		public string TempUid { get; set; }

		/// <summary>
		/// Link text as shown to the user, kept apart from Url and InternalUrl.
		/// </summary>
		public string Link { get; set; }

		/// <summary>
		/// outdated version No
		/// </summary>
		/// <value>The version.</value>
		public long Version { get; set; }

		/// <summary>
		/// Gets or sets the URL to the Document Server.
		/// </summary>
		public string DocServerUrl { get; set; }

		/// <summary>
		/// TORTELIO user Id 
		/// </summary>
		public string UserId { get; set; }

		/// <summary>
		/// Только для показа получен при запросе пароля
		/// </summary>
		/// <value>The jwt.</value>
		public string Jwt { get; set; }

		/// <summary>
		/// Дополнительная информация
		/// </summary>
		public object Payload { get; set; }

		/// <summary>
		/// Gets or sets the expiration date.
		/// </summary>
		/// <value>The expiration date.</value>
		public DateTime? ExpirationDate { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether this instance has password.
		/// </summary>
		/// <value><c>true</c> if this instance has password; otherwise, <c>false</c>.</value>
		public bool? HasPassword { get; set; }
	}
}
