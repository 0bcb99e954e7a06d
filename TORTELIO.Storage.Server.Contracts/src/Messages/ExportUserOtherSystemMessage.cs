using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Contracts.Messages
{
	/// <summary>
	/// Сообщение об экспорте пользователей в другую систему
	/// </summary>
	public sealed class ExportUserOtherSystemMessage
	{
		/// <summary>
		/// Все пользователи
		/// </summary>
		public List<User> Items { get; set; }
	}
}
