using System;
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Contracts.Entities
{
	/// <summary>
	/// Lighter customer view for tree listings. Parents are shown only by name, and the tree is
	/// built through Children.
	/// </summary>
	public class CustomerModel
	{
		/// <summary>
		/// A long here, while CustomerInfoModel.Id is an int.
		/// </summary>
		public long Id { get; set; }
		public string Title { get; set; }
		public string Company { get; set; }
		public string ParentName { get; set; }
		public DateTime DateOfCreate { get; set; }
		public int UsersCount { get; set; }
		public int RolesCount { get; set; }
		/// <summary>
		/// Gets or sets a value indicating whether this instance is parent settings.
		/// </summary>
		/// <value><c>true</c> if this instance is parent settings; otherwise, <c>false</c>.</value>
		public bool IsParentSettings { get; set; }
		/// <summary>
		/// Null when no owner is assigned to the customer.
		/// </summary>
		public long? OwnerId { get; set; }

		/// <summary>
		/// FUs: Псевдоним
		/// </summary>
		/// <value>The alias.</value>
		public string Alias { get; set; }

		/// <summary>
		/// FUs: Домен
		/// </summary>
		/// <value>The domain.</value>
		public string Domain { get; set; }

		/// <summary>
		/// Whether this tree node shows as expanded.
		/// </summary>
		public bool IsOpen { get; set; }

		/// <summary>
		/// May be null when the node has no children loaded; walk it with a null check.
		/// </summary>
		public List<CustomerModel> Children { get; set; }

		public CustomerModel ()
		{
		}
	}
}
