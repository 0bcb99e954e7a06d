/*
 * Runs the import worker for the life of the host. RecoverAsync first settles jobs left from an
 * earlier run and re-queues the pending ones. The loop then takes job ids from the queue one at a
 * time and hands each to ProcessAsync. A failed job is logged and the loop goes on, but
 * OperationCanceledException is not caught, so stopping the host ends ExecuteAsync.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using TORTELIO.Pages.Service.Imports;

namespace TORTELIO.Pages.Api.Host.Infrastructure
{
	/// <summary>
	/// Фоновый обработчик задач импорта: при старте разбирает оставшиеся задачи, затем выполняет
	/// поставленные в очередь по одной.
	/// </summary>
	public sealed class ImportJobHostedService : BackgroundService
	{
		readonly IPageImportService _imports;
		readonly IImportJobQueue _queue;
		readonly ILogger<ImportJobHostedService> _logger;

		public ImportJobHostedService (IPageImportService imports, IImportJobQueue queue, ILogger<ImportJobHostedService> logger)
		{
			_imports = imports;
			_queue = queue;
			_logger = logger;
		}

		protected override async Task ExecuteAsync (CancellationToken stoppingToken)
		{
			await _imports.RecoverAsync (stoppingToken).ConfigureAwait (false);
			while (!stoppingToken.IsCancellationRequested) {
				var jobId = await _queue.DequeueAsync (stoppingToken).ConfigureAwait (false);
				try {
					await _imports.ProcessAsync (jobId, stoppingToken).ConfigureAwait (false);
				}
				catch (Exception ex) when (ex is not OperationCanceledException) {
					_logger.LogError (ex, "Задача импорта {JobId} не выполнена", jobId);
				}
			}
		}
	}
}
