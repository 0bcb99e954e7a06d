using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.Contracts.Messages
{
	/// <summary>
	/// дата и идентификатор клиента
	/// </summary>
	public sealed class ExportDataFromCsMessage
	{
		/// <summary>
		/// только календарь
		/// </summary>
		public bool CalendarOnly { get; set; }

		/// <summary>
		/// Идентификатор задачи
		/// </summary>
		public string Guid { get; set; }

		/// <summary>
		/// пользователь
		/// </summary>
		public User User { get; set; }

		/// <summary>
		/// CS-идентификатор клиента
		/// </summary>
		public string CsUserId { get; set; }

		/// <summary>
		/// только файлы
		/// </summary>
		public bool OnlyFiles { get; set; }

		/// <summary>
		/// только пользователи
		/// </summary>
		public bool OnlyUsers { get; set; }

		/// <summary>
		/// идентификатор задачи на которую надо заменить импорт другой задачей
		/// </summary>
		public long TaskId { get; set; }
	}
}
