using TORTELIO.Storage.Server.Contracts.UserTasks;

namespace TORTELIO.Storage.Server.Contracts.Messages
{
	/// <summary>
	/// Сообщение в брокер - конвертировать документ
	/// </summary>
	public sealed class ConvertDocumentMessage
	{
		/// <summary>
		/// Тип для конвертации
		/// </summary>
		public string Type { get; set; }

        /// <summary>
		/// Документ
		/// </summary>
        public long DocumentId { get; set; }

        /// <summary>
        /// Задача
        /// </summary>
        public UserTask Task { get; set; }
	}
}
