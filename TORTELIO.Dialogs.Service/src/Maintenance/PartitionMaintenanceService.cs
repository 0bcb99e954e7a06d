using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Npgsql;
using TORTELIO.Dialogs.Service.Data;
using TORTELIO.Dialogs.Service.Options;

namespace TORTELIO.Dialogs.Service.Maintenance;

/// <summary>
/// Keeps the monthly partitions of DialogMessages ready: the current month and
/// PartitionMonthsAhead months after it. The first check runs before the later hosted services
/// start (they may insert messages), then every hour.
/// </summary>
public sealed class PartitionMaintenanceService : BackgroundService
{
    static readonly TimeSpan Interval = TimeSpan.FromHours (1);

    readonly IDialogsRepository _repository;
    readonly DialogsOptions _options;
    readonly ILogger<PartitionMaintenanceService> _logger;

    public PartitionMaintenanceService (IDialogsRepository repository, IOptions<DialogsOptions> options, ILogger<PartitionMaintenanceService> logger)
    {
        _repository = repository ?? throw new ArgumentNullException (nameof (repository));
        _options = options?.Value ?? new DialogsOptions ();
        _logger = logger ?? throw new ArgumentNullException (nameof (logger));
    }

    /// <summary>Creates the missing partitions from this month on.</summary>
    async Task EnsureAsync (DateTime now, CancellationToken cancellationToken)
    {
        for (var i = 0; i <= Math.Max (0, _options.PartitionMonthsAhead); i++)
            await _repository.EnsureMessagePartitionAsync (now.AddMonths (i), cancellationToken).ConfigureAwait (false);
    }

    public override async Task StartAsync (CancellationToken cancellationToken)
    {
        await TryEnsureAsync (cancellationToken).ConfigureAwait (false);
        await base.StartAsync (cancellationToken).ConfigureAwait (false);
    }

    protected override async Task ExecuteAsync (CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested) {
            try {
                await Task.Delay (Interval, stoppingToken).ConfigureAwait (false);
            } catch (OperationCanceledException) {
                break;
            }

            await TryEnsureAsync (stoppingToken).ConfigureAwait (false);
        }
    }

    async Task TryEnsureAsync (CancellationToken cancellationToken)
    {
        try {
            await EnsureAsync (DateTime.UtcNow, cancellationToken).ConfigureAwait (false);
        } catch (Exception ex) when (ex is NpgsqlException or TimeoutException or InvalidOperationException) {
            _logger.LogError (ex, "Диалоги: разделы сообщений не созданы");
        }
    }
}
