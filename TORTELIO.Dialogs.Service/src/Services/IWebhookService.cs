/*
 * Declares per-chat webhooks and bot commands. Listing, creating and deleting webhooks take a
 * DialogsUser. HandleCommandAsync takes only a stored MessageRow, and PostAsync takes a token
 * string instead of a user.
 */
using TORTELIO.Dialogs.Service.Data;
using TORTELIO.Dialogs.Service.Models;

namespace TORTELIO.Dialogs.Service.Services;

public interface IWebhookService
{
    Task<IReadOnlyList<WebhookDto>> GetAsync (DialogsUser user, long chatId, CancellationToken cancellationToken);

    Task<WebhookDto> CreateAsync (DialogsUser user, long chatId, WebhookRequest request, CancellationToken cancellationToken);

    Task DeleteAsync (DialogsUser user, long id, CancellationToken cancellationToken);

    Task<IReadOnlyList<BotCommandDto>> GetCommandsAsync (DialogsUser user, long chatId, CancellationToken cancellationToken);

    Task HandleCommandAsync (MessageRow message, CancellationToken cancellationToken);

    /// <summary>
    /// The token stands in for a user here, and the posted message may be null.
    /// </summary>
    Task<MessageDto?> PostAsync (string token, WebhookMessageRequest request, CancellationToken cancellationToken);
}
