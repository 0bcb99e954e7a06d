using System;
using TORTELIO.Storage.Server.Common;

namespace TORTELIO.Storage.Server.Contracts.Entities
{
	/// <summary>
	/// Stored share link for an entity. It holds access, lifetime, password and expiry.
	/// </summary>
	public sealed class LinkItem
	{
		/// <summary>
		/// Database key of the link record. Uid is the value shown outside.
		/// </summary>
		public long Id { get; set; }

		/// <summary>
		/// Data Base UID\Идентификатор сущности в БД
		/// </summary>
		/// <value>The uid.</value>
		public string Uid { get; set; }

		/// <summary>
		/// Hash kept with the link record.
		/// </summary>
		public string Hash { get; set; }

		/// <summary>
		/// FileId, TaskId? CatalogId
		/// </summary>
		/// <value>The entity identifier.</value>
		public long EntityId { get; set; }

		/// <summary>
		/// Gets or sets the user identifier.
		/// </summary>
		/// <value>The user identifier.</value>
		public long UserId { get; set; }

		/// <summary>
		/// Entity version the link points to; VersionUid joins it onto Uid.
		/// </summary>
		public long Version { get; set; }



		/// <summary>
		/// Gets or sets the life time.
		/// </summary>
		/// <value>The life time.</value>
		public LinkLifeTimeType LifeTime { get; set; }

		/// <summary>
		/// Creation Date
		/// </summary>
		/// <value>The date.</value>
		public DateTime Timestamp { get; set; }

		/// <summary>
		/// Gets or sets the type of the entity.
		/// </summary>
		/// <value>The type of the entity.</value>
		public EntityTypes EntityType { get; set; }

		/// <summary>
		/// Gets the access type.
		/// </summary>
		/// <value>The access type.</value>
		public AccessType AccessType { get; set; }

		/// <summary>
		/// Password
		/// </summary>
		/// <value>The password.</value>
		public string Password { get; set; }

		/// <summary>
		/// Gets or sets the expiration date.
		/// </summary>
		/// <value>The expiration date.</value>
		public DateTime? ExpirationDate { get; set; }

		/// <summary>
		/// Example: Uid "a1" with Version 3 gives "a1_3".
		/// </summary>
		public string VersionUid {
			get { return GetVersion (Uid, Version); }
		}

		/// <summary>
		/// Анонимный пользователь
		/// </summary>
		/// <value><c>true</c> if this instance is anonymous; else, <c>false</c>.</value>
		public bool IsAnonymous { get; set; }

		/// <summary>
		/// The key depends only on EntityId. Every link to the same entity therefore shares one
		/// key, whatever the user or version.
		/// </summary>
		public string GetKey ()
		{
			// Example: EntityId 42 hashes the string "42_".
			return StringHelper.GetSha1Hash (string.Format ("{0}_", EntityId));
		}

		/// <summary>
		/// Builds the "uid_version" form. Callers match stored keys against it, so the format must
		/// not change.
		/// </summary>
		public static string GetVersion(string uid, long version)
		{
			return string.Format ("{0}_{1}", uid, version);
		}
	}
}
