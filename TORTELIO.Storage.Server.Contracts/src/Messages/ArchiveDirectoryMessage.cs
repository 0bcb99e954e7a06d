using System.Collections.Generic;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Contracts.UserTasks;

namespace TORTELIO.Storage.Server.Contracts.Messages
{
	/// <summary>
	/// Сообщение в брокер - архивировать папку
	/// </summary>
	public sealed class ArchiveDirectoryMessage
    {
		/// <summary>
		/// Список id документов
		/// </summary>
		public List<long> DocumentIds { get; set; }

		/// <summary>
		/// Id папки
		/// </summary>
		public long DirectoryId { get; set; }

		/// <summary>
		/// Задача
		/// </summary>
		public UserTask Task { get; set; }

		/// <summary>
		/// Пользователь
		/// </summary>
		public User User { get; set; }
	}
}
