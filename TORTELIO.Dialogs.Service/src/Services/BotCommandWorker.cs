/*
 * Background loop that drains the channel in BotCommandQueue and passes each message to
 * IWebhookService.HandleCommandAsync. It awaits each call before reading the next message, so
 * commands run strictly in queue order. Expected failures of one command are logged and do not
 * stop the loop. The loop ends when the host cancels the stopping token.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Npgsql;
using TORTELIO.Dialogs.Service.Models;

namespace TORTELIO.Dialogs.Service.Services;

/// <summary>
/// Hands each queued message with a bot command to the bot of that command, one at a time.
/// </summary>
public sealed class BotCommandWorker : BackgroundService
{
    readonly BotCommandQueue _queue;
    readonly IWebhookService _webhooks;
    readonly ILogger<BotCommandWorker> _logger;

    public BotCommandWorker (BotCommandQueue queue, IWebhookService webhooks, ILogger<BotCommandWorker> logger)
    {
        _queue = queue ?? throw new ArgumentNullException (nameof (queue));
        _webhooks = webhooks ?? throw new ArgumentNullException (nameof (webhooks));
        _logger = logger ?? throw new ArgumentNullException (nameof (logger));
    }

    protected override async Task ExecuteAsync (CancellationToken stoppingToken)
    {
        try {
            // ReadAllAsync waits while the channel is empty. Once stoppingToken is cancelled it
            // throws OperationCanceledException, which the outer catch turns into a quiet stop.
            await foreach (var message in _queue.Messages.Reader.ReadAllAsync (stoppingToken).ConfigureAwait (false)) {
                try {
                    await _webhooks.HandleCommandAsync (message, stoppingToken).ConfigureAwait (false);
                } catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException
                                                 or DialogsException or NpgsqlException) {
                    // TaskCanceledException also covers a call cut short by shutdown: that call is
                    // logged here as a warning, and the next ReadAllAsync step then ends the loop.
                    _logger.LogWarning (ex, "Диалоги: команда бота из сообщения {MessageId} чата {ChatId} не выполнена", message.Id, message.ChatId);
                }
            }
        } catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) {
            // Остановка сервиса.
        }
    }
}
