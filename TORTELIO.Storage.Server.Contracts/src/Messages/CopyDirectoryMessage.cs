using System.Collections.Generic;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Contracts.UserTasks;

namespace TORTELIO.Storage.Server.Contracts.Messages
{
	/// <summary>
	/// Сообщение в брокер - копировать папку/документ
	/// </summary>
	public sealed class CopyDirectoryMessage
    {
		/// <summary>
		/// Список копируемых элементов
		/// </summary>
		public List<long> Items { get; set; }

		/// <summary>
		/// Куда копируем
		/// </summary>
		public long ToDirectoryId { get; set; }

		/// <summary>
		/// Задача
		/// </summary>
		public UserTask Task { get; set; }

        /// <summary>
		/// Правило копирования
		/// </summary>
        public CopyRules Rule { get; set; }
	}
}
