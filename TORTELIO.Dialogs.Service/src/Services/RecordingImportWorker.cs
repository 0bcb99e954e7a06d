/*
 * Runs RecordingImportService.ProcessAsync every fifteen seconds until the host stops. It always
 * waits the full interval after each pass, whatever the pass did. Database, timeout and
 * invalid-operation failures are logged, and the next pass still runs.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace TORTELIO.Dialogs.Service.Services;

/// <summary>
/// Moves finished call recordings into their chats: one RecordingImportService pass at a time.
/// </summary>
public sealed class RecordingImportWorker : BackgroundService
{
    static readonly TimeSpan Interval = TimeSpan.FromSeconds (15);

    readonly RecordingImportService _import;
    readonly ILogger<RecordingImportWorker> _logger;

    public RecordingImportWorker (RecordingImportService import, ILogger<RecordingImportWorker> logger)
    {
        _import = import ?? throw new ArgumentNullException (nameof (import));
        _logger = logger ?? throw new ArgumentNullException (nameof (logger));
    }

    protected override async Task ExecuteAsync (CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested) {
            try {
                await _import.ProcessAsync (stoppingToken).ConfigureAwait (false);
            } catch (Exception ex) when (ex is NpgsqlException or TimeoutException or InvalidOperationException) {
                _logger.LogError (ex, "Диалоги: записи звонков не перенесены");
            }

            try {
                // Task.Delay throws OperationCanceledException when stoppingToken fires. The catch
                // below then exits the loop instead of running one more pass.
                await Task.Delay (Interval, stoppingToken).ConfigureAwait (false);
            } catch (OperationCanceledException) {
                break;
            }
        }
    }
}
