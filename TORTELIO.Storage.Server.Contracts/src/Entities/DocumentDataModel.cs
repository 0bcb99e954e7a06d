using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Dal.Files.Entities;

namespace TORTELIO.Storage.Server.Contracts.Entities
{
    /// <summary>
    /// Name data of the user who opens a document for editing.
    /// </summary>
    public sealed class UserEditDocumentInfo
    {
        public long? Id { get; set; }

        public string FirstName { get; set; }

        public string MiddleName { get; set; }

        public string Surname { get; set; }

        public string Name { get; set; }
    }

	/// <summary>
	/// Details of the link used to edit a document: its uid, token, access and lifetime.
	/// </summary>
	public sealed class LinkEditDocumentInfo
	{
		public string Uid { get; set; }

		public string Jwt { get; set; }

		public object Payload { get; set; }

		/// <summary>
		/// Session idle time in seconds\время сессии ожидания бездействия в секундах
		/// </summary>
		/// <value>The life time.</value>
		public LinkLifeTimeType LifeTime { get; set; }

		/// <summary>
		/// Kind of entity the link opens, together with the access the link grants.
		/// </summary>
		public EntityTypes EntityType { get; set; }

		public AccessType AccessType { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether this instance is valid license.
		/// </summary>
		/// <value><c>true</c> if this instance is valid license; otherwise, <c>false</c>.</value>
		public bool IsValidLicense { get; set; }

    }

    /// <summary>
    /// File entity opened through a link. Size is in bytes.
    /// </summary>
    public sealed class LinkEditEntityInfo
    {
        public long Id { get; set; }

        public string Name { get; set; }

        public long DirectoryId { get; set; }

        public long? OwnerId { get; set; }
        public long FileId { get; set; }
        public DocumentType Type { get; set; }

        /// <summary>
        /// Size in bites
        /// </summary>
        /// <value>Size in bites</value>
        public long Size { get; set; }

        public string MimeType { get; set; }
    }

	/// <summary>
	/// Everything returned when a document is opened for editing: user, link, entity and document.
	/// </summary>
	public sealed class EditDocumentResponse 
    {
        public UserEditDocumentInfo User { get; set; }

        public LinkEditDocumentInfo Link { get; set; }

        public LinkEditEntityInfo Entity { get; set; }
		/// <summary>
		/// Gets or Sets Info
		/// </summary>
        public object Info { get; set; }
        public DocumentInfo Document { get; set; }
    }

    /// <summary>
    /// A user group that belongs to a customer. ParentId is not nullable, so a root group holds a
    /// value, zero by default.
    /// </summary>
    public class GroupEntity
    {
        public long Id { get; set; }

        public string Name { get; set; }

        public int TypeId { get; set; }

        public long CustomerId { get; set; }

        public long ParentId { get; set; }

        public long? MainUserId { get; set; }
    }
}
