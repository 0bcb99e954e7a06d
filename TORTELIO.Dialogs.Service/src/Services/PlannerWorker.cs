/*
 * Calls IPlannerService.ProcessDueAsync in a loop until the host stops. A pass that reports work
 * is followed at once by another, so a backlog drains without waiting. An empty or failed pass
 * waits Interval first. Database, timeout and invalid-operation failures are logged and retried on
 * the next pass.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace TORTELIO.Dialogs.Service.Services;

/// <summary>
/// Sends due scheduled messages and fires due reminders: ProcessDueAsync runs again at once
/// while it finds work, otherwise after a short pause.
/// </summary>
public sealed class PlannerWorker : BackgroundService
{
    static readonly TimeSpan Interval = TimeSpan.FromSeconds (5);

    readonly IPlannerService _planner;
    readonly ILogger<PlannerWorker> _logger;

    public PlannerWorker (IPlannerService planner, ILogger<PlannerWorker> logger)
    {
        _planner = planner ?? throw new ArgumentNullException (nameof (planner));
        _logger = logger ?? throw new ArgumentNullException (nameof (logger));
    }

    protected override async Task ExecuteAsync (CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested) {
            var processed = 0;
            try {
                processed = await _planner.ProcessDueAsync (stoppingToken).ConfigureAwait (false);
            } catch (Exception ex) when (ex is NpgsqlException or TimeoutException or InvalidOperationException) {
                _logger.LogError (ex, "Диалоги: запланированные сообщения и напоминания не обработаны");
            }

            // processed stays 0 after a caught exception, so a failing pass also pauses five
            // seconds instead of retrying in a tight loop.
            if (processed > 0)
                continue;
            try {
                await Task.Delay (Interval, stoppingToken).ConfigureAwait (false);
            } catch (OperationCanceledException) {
                break;
            }
        }
    }
}
