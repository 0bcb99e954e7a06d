using System;

namespace TORTELIO.Dialogs.Service.Data
{
	// DTO таблицы "DialogCallLinks": код ссылки на звонок чата со сроком действия.
	public sealed class CallLinkRow
	{
		public string Code { get; set; }

		public long ChatId { get; set; }

		public long CreatedBy { get; set; }

		/// <summary>
		/// Links whose ExpiresAt is at or before the lookup time are not found.
		/// </summary>
		public DateTime ExpiresAt { get; set; }
	}
}
