/*
 * Runs the embedded database migrations from StartAsync when PagesDbOptions.ApplyMigrations is
 * true, and otherwise does nothing. The options are read once in the constructor, so a changed
 * setting takes effect only on restart. A failing migration faults StartAsync, which stops the
 * host from starting; StopAsync has nothing to undo.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using TORTELIO.Pages.Dal.Impl.Infrastructure;
using TORTELIO.Pages.Dal.Impl.Migrations;

namespace TORTELIO.Pages.Api.Host.Infrastructure
{
	/// <summary>
	/// Применяет встроенные миграции до того, как хост начнёт принимать запросы
	/// (выключается Pages:Db:ApplyMigrations=false).
	/// </summary>
	public sealed class MigrationHostedService : IHostedService
	{
		readonly FlywayMigrationRunner _runner;
		readonly PagesDbOptions _options;

		public MigrationHostedService (FlywayMigrationRunner runner, IOptions<PagesDbOptions> options)
		{
			_runner = runner;
			_options = options.Value;
		}

		public Task StartAsync (CancellationToken cancellationToken)
			=> _options.ApplyMigrations ? _runner.MigrateAsync (cancellationToken) : Task.CompletedTask;

		public Task StopAsync (CancellationToken cancellationToken) => Task.CompletedTask;
	}
}
