namespace TORTELIO.Storage.Server.Contracts.Messages
{
	/// <summary>
	/// Класс предназначен для отправки письма на почту
	/// </summary>
	public sealed class EmailStatusExportDataFromCsMessage
    {
		/// <summary>
		/// только календарь
		/// </summary>
		public bool CalendarOnly { get; set; }
    }
}
