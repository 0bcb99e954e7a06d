using System.Collections.Generic;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Contracts.UserTasks;

namespace TORTELIO.Storage.Server.Contracts.Messages
{
	/// <summary>
	/// Сообщение в брокер - переместить папку/документ
	/// </summary>
	public sealed class MoveDirectoryMessage
	{
		/// <summary>
		/// Список перемещаемых элементов
		/// </summary>
        public List<long> Items { get; set; }

		/// <summary>
		/// Куда перемещаем
		/// </summary>
		public long ToDirectoryId { get; set; }

		/// <summary>
		/// Задача
		/// </summary>
		public UserTask Task { get; set; }
        
        /// <summary>
        /// Пользователь
        /// </summary>
        public User User { get; set; }

        /// <summary>
        /// Правило перемещения
        /// </summary>
        public CopyRules Rule { get; set; }
	    
        /// <summary>
        /// Контекст запроса(remote address, user agent)
        /// </summary>
        public ApiContext Context { get; set; }
    }
}
