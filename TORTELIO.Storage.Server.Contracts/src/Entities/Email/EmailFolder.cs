using System;
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Contracts.Entities.Email
{
	/// <summary>
	/// Почтовый ящик группы тасков
	/// </summary>
	public sealed class EmailFolder
	{
		/// <summary>
		/// Идентификатор почтового ящика
		/// </summary>
		public long Id { get; set; }
		/// <summary>
		/// Название
		/// </summary>
		public string Name { get; set; }

		/// <summary>
		/// Free text description, separate from Name.
		/// </summary>
		public string Description { get; set; }
		/// <summary>
		/// Идентификатор родительского почтого ящика
		/// </summary>
		public long? ParentId { get; set; }

		/// <summary>
		/// Тип ящика, необходимо использовать именно его 
		/// а не человеко читаемое название в <see cref="T:Name"/>
		/// </summary>
		public EmailFolderType Type { get; set; }

		/// <summary>
		/// Position of the folder among its siblings.
		/// </summary>
		public int Order { get; set; }

		/// <summary>
		/// Время изменения
		/// </summary>
		public DateTime? Timestamp { get; set; }

		/// <summary>
		/// Идентификатор пользователя
		/// </summary>
		public long OwnerId { get; set; }

		/// <summary>
		/// Внешний идентификатор
		/// </summary>
		public string ExternalId { get; set; }

		/// <summary>
		/// Идентификатор привязанного ящика к почтному языку
		/// </summary>
		public long UserEmailId { get; set; }

		/// <summary>
		/// Folder status; Type, not Name, decides what kind of folder this is.
		/// </summary>
		public EmailFolderStatus Status { get; set; }

		/// <summary>
		/// Folder tree. The constructor always sets it to an empty list, so it starts non-null.
		/// </summary>
		public List<EmailFolder> Children { get; set; }

		/// <summary>
		/// Initial capacity of 5 only sizes the list; it is no limit on children.
		/// </summary>
		public EmailFolder()
		{
			Children = new List<EmailFolder> (5);
		}

		/// <summary>
		/// IMAP-style UID state of the folder. If UidValidity changes, stored Uid values from this
		/// folder no longer match the server.
		/// </summary>
		public long UidValidity { get; set; }

		public long UidNext { get; set; }

		/// <summary>
		/// Debug text: a null ParentId prints as empty.
		/// </summary>
		public override string ToString()
		{
			return string.Format("Id:{0};Name:{1};ParentId:{2};ExternalId:{3}"
				, Id
					 , Name
					 , ParentId
					 , ExternalId
					);
		}
	}

	/// <summary>
	/// A folder with a chain of parents, used to build its path from the root.
	/// </summary>
	public sealed class EmailFolderParent
	{
		public long Id { get; set; }
		public string Name { get; set; }
		public long? ParentId { get; set; }
		public EmailFolderParent Parent { get; set; }

		/// <summary>
		/// Returns names from the root down to this folder, e.g. Inbox &gt; Work gives
		/// ["Inbox","Work"]. A cycle in Parent links would recurse without end.
		/// </summary>
		public List<string> GetTree()
		{
			var items = new List<string>();
			if (Parent != null)
			{
				items.AddRange(Parent.GetTree());
			}
			items.Add(Name);
			return items;
		}
	}
}
