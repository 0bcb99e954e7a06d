/*
 * Supplies small service types: a confirmation request record, a paging window whose setters
 * replace out-of-range input, and a storage quota summary.
 */
using System;
using TORTELIO.Storage.Server.Contracts.Chat.Entities;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Users;
using TORTELIO.Storage.Server.Contracts.UserTasks;
using TextMessage = TORTELIO.Storage.Server.Contracts.Chat.TextMessage;

namespace TORTELIO.Storage.Server.Contracts.Chat.V2
{
	public class ConfirmRequestEntity
	{
		public long UserId { get; set; }

		public string Value { get; set; }

		public DateTime? Expired { get; set; }

		public int? CustomerId { get; set; }

		public string HashKey { get; set; }
	}

	public class QueryPaging
	{
		private int _offset;
		private int _pageSize;

		/// <summary>
		/// Negative offsets are stored as 0 and any other value is kept, e.g. -5 becomes 0 and 40
		/// stays 40.
		/// </summary>
		public int Offset
		{
			get => _offset;
			set => _offset = value < 0 ? 0 : value;
		}

		/// <summary>
		/// Values below 1 or above 100 fall back to 20, not to the nearest bound: 0 and 150 both
		/// give 20, while 100 stays 100. The field stays 0 until the setter runs.
		/// </summary>
		public int PageSize
		{
			get => _pageSize;
			set => _pageSize = value < 1 || value > 100 ? 20 : value;
		}
	}

	public sealed class StorageQuotaModel
    {
		public long Id { get; set; }

		public string QuotaName { get; set; }

		public int FillProcentage { get; set; }

		public int FillPercentage { get; set; }

		public long QuotaSize { get; set; }

		public long UsingQuotaSize { get; set; }

    }

}
