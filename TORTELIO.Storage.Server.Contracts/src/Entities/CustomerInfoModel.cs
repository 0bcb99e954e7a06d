using System;
using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.ServerSettings;
namespace TORTELIO.Storage.Server.Contracts.Entities
{
	/// <summary>
	/// Full view of a customer, with parent, children, roles, settings and owner. Parent, Roles and
	/// Children are given as catalog values, not as nested models.
	/// </summary>
	public sealed class CustomerInfoModel
	{
		/// <summary>
		/// Gets or sets the identifier.
		/// </summary>
		/// <value>The identifier.</value>
		public int Id { get; set; }

		/// <summary>
		/// Gets or sets the name of the customer
		/// </summary>
		/// <value>The name.</value>
		public string Title { get; set; }

		/// <summary>
		/// Названия компании
		/// </summary>
		/// <value>The company.</value>
		public string Company { get; set; }

		/// <summary>
		/// Gets or sets the name of the parent customer
		/// </summary>
		/// <value>The name of the parent.</value>
		public CatalogValue Parent { get; set; }

		/// <summary>
		/// Gets or sets the roles.
		/// </summary>
		/// <value>The roles.</value>
		public List<CatalogValue> Roles { get; set; }

		/// <summary>
		/// Gets or sets the children.
		/// </summary>
		/// <value>The children.</value>
		public List<CatalogValue> Children { get; set; }

		/// <summary>
		/// Gets or sets the date of create.
		/// </summary>
		/// <value>The date of create.</value>
		public DateTime DateOfCreate { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether this instance is parent settings.
		/// </summary>
		/// <value><c>true</c> if this instance is parent settings; otherwise, <c>false</c>.</value>
		public bool IsParentSettings { get; set; }

		/// <summary>
		/// Number of users stored with the customer, as given by whoever fills the model.
		/// </summary>
		public int UsersCount { get; set; }

		/// <summary>
		/// Настройки
		/// </summary>
		/// <value>The settings.</value>
		public ServerSettingsModel Settings { get; set; }

		/// <summary>
		/// Gets or Sets OwnerId
		/// </summary>
		/// <value>The owner identifier.</value>
		public long? OwnerId { get; set; }

		/// <summary>
		/// FUs: Псевдоним
		/// </summary>
		/// <value>The alias.</value>
		public string Alias { get; set; }

		/// <summary>
		/// FUs: Домен, Его необходимо делать уникальным
		/// </summary>
		/// <value>The domain.</value>
		public string Domain { get; set; }

		/// <summary>
		/// Владелец
		/// </summary>
		/// <value>The owner.</value>
		public CustomerOwnerModel Owner { get; set; }

		/// <summary>
		/// Код клиента 1С
		/// </summary>
		public string Code { get; set; }

		/// <summary>
		/// Суперроутер для суперадмина
		/// </summary>
		public bool IsRoot { get; set; }
	}

	/// <summary>
	/// Owner account details sent along with a customer. Password is carried as plain text in this
	/// model.
	/// </summary>
	public sealed class CustomerOwnerModel
	{
		/// <summary>
		/// Owner user id; it can differ from CustomerInfoModel.OwnerId, which is nullable.
		/// </summary>
		public long Id { get; set; }
		public string FirstName { get; set; }
		public string Surname { get; set; }
		public string Email { get; set; }

		public string Password { get; set; }
	}
}
