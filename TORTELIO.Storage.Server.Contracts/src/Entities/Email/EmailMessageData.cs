using System;
using System.Collections.Generic;
using System.Linq;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Contracts.Events;

namespace TORTELIO.Storage.Server.Contracts.Entities.Email
{
	/// <summary>
	/// Stored message record. Recipients and labels are kept as delimited strings, and MapTo turns
	/// them into the client model.
	/// </summary>
	public sealed class EmailMessageData
	{
		public long Id { get; set; }

		public string Subject { get; set; }

		public string Body { get; set; }

		public string HtmlBody { get; set; }

		public long OwnerId { get; set; }

		public long? ParentId { get; set; }

		public long FolderId { get; set; }

		/// <summary>
		/// To, Cc and Bcc are split on ';' only in MapTo, so a ',' in them stays inside one entry.
		/// </summary>
		public string To { get; set; }

		public string Cc { get; set; }

		public string Bcc { get; set; }

		/// <summary>
		/// Label ids joined with ',' or ';', e.g. "3,7;9".
		/// </summary>
		public string Labels { get; set; }

		public string From { get; set; }

		public bool HasAttachments { get; set; }

		public bool HasThreadAttachments { get; set; }

		public bool HasChildren { get; set; }

		public bool WasRead { get; set; }

		public bool Important { get; set; }

		public bool WasSent { get; set; }

		public bool WasReplied { get; set; }

		public bool IsDeleted { get; set; }


		/// <summary>
		/// Удаленный Uid имеет формат строки
		/// </summary>
		public string ExternalId { get; set; }

		/// <summary>
		/// Для локального использования, часть сублимированного ExternalId
		/// </summary>
		public long Uid { get; set; }

		public long Size { get; set; }

		public string MessageId { get; set; }

		public string ThreadId { get; set; }

		/// <summary>
		/// Сделано, чтобы изменить порядок сортировки при перемещении данного письма
		/// в другую папку без поля без пометки "письмо прочтено"
		/// </summary>
		/// <value>The timestamp.</value>
		public DateTime? Timestamp { get; set; }

		/// <summary>
		/// Дата отправки письма
		/// </summary>
		/// <value>The date.</value>
		public DateTime? Date { get; set; }

		/// <summary>
		/// Неактуальное письмо, поправленный вариант в другом
		/// </summary>
		/// <value><c>true</c> if this instance is revoked; otherwise, <c>false</c>.</value>
		public bool IsRevoked { get; set; }

		/// <summary>
		/// Тег, например, обработан или еще что
		/// </summary>
		/// <value>The tag.</value>
		public long Tag { get; set; }

		/// <summary>
		/// Status приглашения
		/// export type EventInviteStatus = 'new' | 'maybe' | 'accepted' | 'declined' | 'canceled' | 'outdated';
		/// </summary>
		/// <value>The invite status.</value>
		public InviteItemStatus InviteStatus { get; set; }

		/// <summary>
		/// Attendance chosen by the user. MapTo reads it only while InviteStatus is New.
		/// </summary>
		public AttendingType AttendingType { get; set; }

		/// <summary>
		/// Метод для календарного приглашения. По сути определяет нужно ли создавать письмо
		/// методом отмены или предложения или еще чего-то
		/// </summary>
		/// <value>The method.</value>
		public int Method { get; set; }

		/// <summary>
		/// Parsed label ids. Entries that do not parse are skipped. Returns null when none are
		/// left, never an empty array.
		/// </summary>
		public long[] LabelCodes
		{
			get
			{
				if (!string.IsNullOrEmpty(Labels))
				{
					// Example: "3,x;9" gives [3,9].
					string[] items = Labels.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
					// The array starts at full size and is trimmed once bad entries have been
					// skipped.
					var result = new long[items.Length];
					var i = 0;
					foreach (var item in items)
					{
						long code;
						if (!long.TryParse(item, out code))
						{
							continue;
						}
						result[i++] = code;
					}
					if (i > 0)
					{
						if (i < result.Length)
						{
							Array.Resize(ref result, i);
						}
						return result;
					}
				}
				return null;
			}
			// A null or empty array clears Labels to null. Otherwise ids are joined with ','.
			set
			{
				if (value == null || value.Length == 0)
				{
					Labels = null;
				}
				else
				{
					Labels = string.Join(',', value);
				}
			}
		}

		/// <summary>
		/// Builds the client EmailMessage. Subject is cut to 3000 characters, and the invite state
		/// comes from InviteStatus, Method and AttendingType.
		/// </summary>
		public EmailMessage MapTo()
		{
			// labels stays null when Labels is null, but becomes an empty list when Labels is
			// empty or all bad.
			List<long> labels = null;
			if (Labels != null)
			{
				var labelsString = Labels.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries);
				labels = new List<long>();
				foreach (var labelCode in labelsString)
				{
					long code;
					if (long.TryParse(labelCode, out code))
					{
						labels.Add(code);
					}
				}
			}

			// Throws when From is null, since Parse splits it.
			var from = EmailMessageAddress.Parse(From);

			// Every status other than New and Outdated stays None.
			var eventInvite = EventInviteStatus.None;

			switch (InviteStatus)
			{
				case InviteItemStatus.New:
					// Method 4 makes a New invite read as Canceled, whatever the AttendingType.
					if (Method == 4)
					{
						eventInvite = EventInviteStatus.Canceled;
					}
					else
					{
						// An AttendingType not listed below leaves the state at None.
						switch (AttendingType)
						{
							case AttendingType.None:
								eventInvite = EventInviteStatus.New;
								break;
							case AttendingType.WillVisit:
							case AttendingType.VisitAll:
								eventInvite = EventInviteStatus.Accepted;
								break;
							case AttendingType.NotVisit:
								eventInvite = EventInviteStatus.Declined;
								break;
							case AttendingType.Maybe:
								eventInvite = EventInviteStatus.Tentative;
								break;
						}
					}
					break;
				case InviteItemStatus.Outdated:
					eventInvite = EventInviteStatus.Outdated;
					break;
			}

			return new EmailMessage
			{
				MessageId = MessageId,
				Bcc = Bcc?.Split(";", StringSplitOptions.RemoveEmptyEntries)?.ToList(),
				Cc = Cc?.Split(";", StringSplitOptions.RemoveEmptyEntries)?.ToList(),
				To = To?.Split(";", StringSplitOptions.RemoveEmptyEntries)?.ToList(),
				Labels = labels,
				Body = Body,
				Subject = StringHelper.GetSubstringMax(Subject, 3000),
				Uid = Uid,
				FolderId = FolderId,
				HtmlBody = HtmlBody,
				OwnerId = OwnerId,
				HasAttachments = HasAttachments,
				Id = Id,
				WasSent = WasSent,
				ParentId = ParentId,
				IsDeleted = IsDeleted,
				WasRead = WasRead,
				Timestamp = Timestamp,
				Date = Date,
				Important = Important,
				HasChildren = HasChildren,
				From = from,
				ThreadId = ThreadId,
				Size = Size,
				WasReplied = WasReplied,
				HasThreadAttachments = HasThreadAttachments,
				EventInviteStatus = eventInvite,
			};
		}
	}
}
