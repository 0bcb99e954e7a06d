/*
 * Holds one user action as a flat export row. It records who acted and from which address,
 * operating system and browser, and when. It also records the page and object, the values before
 * and after the change, and the kinds of action, entity and module.
 */
using System;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Dal.UserActions.Entities;

namespace TORTELIO.Storage.Server.Services.Impl.UserActions
{
	public sealed class UserActionExportItem
	{
		public string Ip { get; set; }

		public string Os { get; set; }

		public string Browser { get; set; }

		public DateTime Date { get; set; }

		public string User { get; set; }

		public string Page { get; set; }

		public string Description { get; set; }

		public string NewValue { get; set; }

		public string OldValue { get; set; }

		public UserActionType ActionType { get; set; }

		public EntityTypes EntityType { get; set; }

		public string Product { get; set; }

		public Modules Module { get; set; }

		public string ObjectId { get; set; }
	}
}
