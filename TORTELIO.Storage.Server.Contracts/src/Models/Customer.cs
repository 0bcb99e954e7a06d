using System;
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Contracts.Models
{
	/// <summary>
	/// Customer (company). ParentId links to the parent, and Children holds the tree below.
	/// </summary>
	public sealed class Customer
	{
		public int Id { get; set; }

		public CustomerStatus Status { get; set; }

		public string Title { get; set; }

		public string Company { get; set; }

		public string Description { get; set; }

		public DateTime CreatedAt { get; set; }

		/// <summary>
		/// Идентификатор родительской компании
		/// </summary>
		public int? ParentId { get; set; }

		/// <summary>
		/// Название родительской компании
		/// </summary>
		public string ParentName { get; set; }

		/// <summary>
		/// Тип авторизации для клиента
		/// </summary>
		public CustomerAuthType? AuthType { get; set; }

		/// <summary>
		/// Добавлено только для отображения в списке. Указывает, наследовать настройки от родительской компании или заданы свои
		/// </summary>
		public bool IsParentSettings { get; set; }

        /// <summary>
        /// Owner
        /// </summary>
        public long? OwnerId { get; set; }

        /// <summary>
        /// Алиас компании
        /// </summary>
        public string Alias { get; set; }

		/// <summary>
		/// Домен почты
		/// </summary>
		public string Domain { get; set; }

		/// <summary>
		/// Дочерние организации
		/// </summary>
		public List<Customer> Children { get; set; }

		/// <summary>
		/// Является ли корневой организацией
		/// </summary>
		public bool IsRoot { get; set; }

		/// <summary>
		/// Идентификатор IdentityDb
		/// </summary>
		public Guid? RealmId { get; set; }
	}
}
