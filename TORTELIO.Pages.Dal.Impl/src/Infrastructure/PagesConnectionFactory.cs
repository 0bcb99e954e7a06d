/*
 * Opens PostgreSQL connections from the configured connection string and keeps one holder per
 * async flow for the current unit-of-work session. The constructor rejects a missing or blank
 * string, so bad configuration fails when the factory is created. PagesUnitOfWork gets a holder
 * through EnsureHolder and stores its session there, and repositories read it through Session to
 * join that transaction.
 */
using Microsoft.Extensions.Options;

namespace TORTELIO.Pages.Dal.Impl.Infrastructure;

/// <summary>Creates Npgsql connections for the consumer-owned Р7-Страницы PostgreSQL database.</summary>
public sealed class PagesConnectionFactory
{
	/// <summary>
	/// The holder is a mutable object, so a session stored in it later is visible to every flow
	/// that shares the same holder.
	/// </summary>
	static readonly AsyncLocal<PagesSessionHolder?> CurrentHolder = new ();

	readonly string _connectionString;

	public PagesConnectionFactory (IOptions<PagesDbOptions> options)
	{
		ArgumentNullException.ThrowIfNull (options);
		_connectionString = options.Value.ConnectionString;
		if (string.IsNullOrWhiteSpace (_connectionString)) {
			throw new InvalidOperationException ("Не задана строка подключения Pages:Db:ConnectionString");
		}
	}

	/// <summary>Returns a new open connection. Callers own and dispose it.</summary>
	public async Task<Npgsql.NpgsqlConnection> OpenAsync (CancellationToken cancellationToken = default)
	{
		var connection = new Npgsql.NpgsqlConnection (_connectionString);
		try {
			await connection.OpenAsync (cancellationToken).ConfigureAwait (false);
			return connection;
		}
		catch {
			// A connection that failed to open is disposed before the exception is rethrown, so it
			// is not leaked.
			await connection.DisposeAsync ().ConfigureAwait (false);
			throw;
		}
	}

	internal string ConnectionString => _connectionString;

	/// <summary>
	/// Null outside a unit of work, and again once the owning scope has cleared its session.
	/// </summary>
	internal static PagesDbSession? Session => CurrentHolder.Value?.Session;

	internal static PagesSessionHolder EnsureHolder ()
	{
		var holder = CurrentHolder.Value;
		if (holder is null) {
			holder = new PagesSessionHolder ();
			CurrentHolder.Value = holder;
		}

		return holder;
	}
}
