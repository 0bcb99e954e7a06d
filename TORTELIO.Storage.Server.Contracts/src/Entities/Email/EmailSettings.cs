/*
 * Describes mail settings as nested objects: an item wraps a structure holding a signature and a
 * list of filters. Each filter pairs a list of conditions with one action, which can move, mark,
 * remove, copy to other addresses or auto-reply. The constructors create the structure and the
 * signature up front, so these start non-null. Filters, Conditions and SendCopyToEmails stay null
 * until they are assigned.
 */
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Contracts.Entities.Email
{
	public sealed class EmailSettingsItem
	{
		/// <summary>
		/// Struct starts non-null, so callers can reach Struct.Sign without a null check unless it
		/// is reassigned.
		/// </summary>
		public EmailSettingsItem ()
		{
			Struct = new EmailSettingsStruct ();
		}

		public long Id { get; set; }

		public EmailSettingsStruct Struct { get; set; }
	}

	public sealed class EmailSettingsStruct
	{
		public EmailSettingsStruct ()
		{
			Sign = new EmailSettingsSign ();
		}

		public EmailSettingsSign Sign { get; set; }

		/// <summary>
		/// The constructor does not create this list, so it is null on a new instance and needs a
		/// null check before iterating.
		/// </summary>
		public List<EmailSettingsFilter> Filters { get; set; }
	}

	public sealed class EmailSettingsSign
	{
		public string Value { get; set; }
		public bool IsAddToNew { get; set; }
		public bool IsAddToReply { get; set; }
	}

	public sealed class EmailSettingsFilter
	{
		public bool IsValid { get; set; }

		public string Name { get; set; }

		public long FolderId { get; set; }

		public bool IsDisabled { get; set; }

		public bool IsAny { get; set; }

		public bool IsAllTrue { get; set; }

		public List<EmailSettingsFilterCondition> Conditions { get; set; }

		public EmailSettingsFilterAction Action { get; set; }
	}

    public sealed class EmailSettingsFilterAction
    {
        public EmailFilterAction Type { get; set; }

        public long? MoveToFolderId { get; set; }

        public bool MarkAsRead { get; set; }

        public bool Remove { get; set; }

        public bool MarkAsFavorite { get; set; }

        public bool IsStopCheckOtherFilters { get; set; }

        public List<string> SendCopyToEmails { get; set; }

        public EmailSettingsFilterAutoReply AutoReply { get; set; }
    }

    public sealed class EmailSettingsFilterCondition
    {
        public string Value { get; set; }
        public EmailFilterCondition Type { get; set; }

        public EmailField Field { get; set; }
    }

    public sealed class EmailSettingsFilterAutoReply
    {
        /// <summary>
        /// Both dates are nullable, so either bound of the auto-reply period may be left unset.
        /// </summary>
        public System.DateTime? StartDate { get; set; }
        public System.DateTime? TillDate { get; set; }

        public string Text { get; set; }

        public string Subject { get; set; }

        public bool IsAddressNotExists { get; set; }
    }
}
