using TORTELIO.Storage.Server.Contracts.Models;
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Contracts.Messages
{
	/// <summary>
	/// Объект для передачи компаний в другую систему
	/// </summary>
	public sealed class ExportCustomerOtherSystemMessage
	{
		/// <summary>
		/// Если сообщение об одной компании, то передаём её в Customer
		/// </summary>
		public Models.Customer Customer { get; set; }

		/// <summary>
		/// Если сообщение о множестве компаний - то Customers
		/// </summary>
		public List<Models.Customer> Customers { get; set; }
	}

}
