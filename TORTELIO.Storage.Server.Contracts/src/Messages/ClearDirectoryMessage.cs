using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Contracts.UserTasks;

namespace TORTELIO.Storage.Server.Contracts.Messages
{
	/// <summary>
	/// Сообщение в брокер - удалить все файлы в папке
	/// </summary>
	public sealed class ClearDirectoryMessage
	{
        /// <summary>
        /// Пользователь
        /// </summary>
        public User User { get; set; }

		/// <summary>
		/// Список id папок для удаления документов
		/// </summary>
		public long[] DirectoryIds { get; set; }

		/// <summary>
		/// Задача
		/// </summary>
		public UserTask Task { get; set; }

		/// <summary>
		/// Контекст того, кто удаляет
		/// </summary>
		public ApiContext Context { get; set; }
	}
}
