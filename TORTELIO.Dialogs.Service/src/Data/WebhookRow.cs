/*
 * Maps one DialogWebhooks row as selected by WebhookRepository's column list.
 */
using System;

namespace TORTELIO.Dialogs.Service.Data;

public sealed class WebhookRow
{
	public long Id { get; set; }

	public long ChatId { get; set; }

	public string Name { get; set; }

	public string Token { get; set; }

	public long CreatedBy { get; set; }

	/// <summary>
	/// Command and OutgoingUrl are strings that may be null. FindByCommandAsync only matches rows
	/// whose OutgoingUrl is not null.
	/// </summary>
	public string Command { get; set; }

	public string OutgoingUrl { get; set; }

	public DateTime CreatedAt { get; set; }
}
