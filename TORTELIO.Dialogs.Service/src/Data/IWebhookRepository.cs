/*
 * Declares lookups and changes for webhook rows: insert with the stored row returned, listing per
 * chat, and single lookups by id, by token, or by chat plus command, with delete by id.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TORTELIO.Dialogs.Service.Data;

public interface IWebhookRepository
{
	Task<WebhookRow> InsertAsync (WebhookRow webhook, CancellationToken cancellationToken);

	Task<IReadOnlyList<WebhookRow>> GetByChatAsync (long chatId, CancellationToken cancellationToken);

	Task<WebhookRow> GetAsync (long id, CancellationToken cancellationToken);

	Task<WebhookRow> FindByTokenAsync (string token, CancellationToken cancellationToken);

	Task<WebhookRow> FindByCommandAsync (long chatId, string command, CancellationToken cancellationToken);

	Task DeleteAsync (long id, CancellationToken cancellationToken);
}
