/*
 * Base for repositories that run Dapper commands either inside the ambient unit-of-work
 * transaction or on a short-lived connection of their own. Every query helper goes through
 * WithConnectionAsync, which picks the connection and disposes only connections it opened itself.
 * It also turns PostgreSQL integrity-constraint errors into PagesConstraintViolationException.
 */
using System.Globalization;
using Dapper;
using Npgsql;

namespace TORTELIO.Pages.Dal.Impl.Infrastructure;

/// <summary>Common connection and Dapper helpers for Р7-Страницы core providers.</summary>
public abstract class PagesRepositoryBase
{
	readonly PagesConnectionFactory _connectionFactory;

	/// <summary>
	/// The jsonb handlers are registered before any derived repository can issue a command.
	/// </summary>
	static PagesRepositoryBase () => JsonTypeHandlers.Register ();

	protected PagesRepositoryBase (PagesConnectionFactory connectionFactory) => _connectionFactory = connectionFactory;

	protected static DateTimeOffset? AsTimestampTz (DateTime? value)
	{
		if (value is null) {
			return null;
		}

		// UTC values are kept as they are, while Unspecified and Local values are both read as
		// local time and converted. For example, 10:00 Unspecified at UTC+3 becomes 07:00 +00:00.
		return new DateTimeOffset ((value.Value.Kind == DateTimeKind.Utc ? value.Value : DateTime.SpecifyKind (value.Value, DateTimeKind.Local).ToUniversalTime ()), TimeSpan.Zero);
	}

	/// <summary>
	/// columns is a composite format string whose {0} placeholders receive the alias. For example,
	/// "{0}.id, {0}.title" with "p" gives "p.id, p.title".
	/// </summary>
	protected static string Cols (string columns, string alias)
		=> string.Format (CultureInfo.InvariantCulture, columns, alias);

	protected async Task<T> WithConnectionAsync<T> (Func<NpgsqlConnection, NpgsqlTransaction?, Task<T>> action, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull (action);
		try {
			// Inside an open unit of work, commands use its connection and transaction; once
			// committed, each call falls back to its own connection. Once an inner scope has rolled
			// it back, calls keep to the ended transaction and fail, so nothing is written outside it.
			var session = PagesConnectionFactory.Session;
			if (session is not null && (!session.Completed || session.RolledBack)) {
				return await action (session.Connection, session.Transaction).ConfigureAwait (false);
			}

			var connection = await _connectionFactory.OpenAsync (cancellationToken).ConfigureAwait (false);
			try {
				return await action (connection, null).ConfigureAwait (false);
			}
			finally {
				await connection.DisposeAsync ().ConfigureAwait (false);
			}
		}
		catch (PostgresException ex) when (ex.SqlState.StartsWith ("23", StringComparison.Ordinal)) {
			throw new PagesConstraintViolationException (ex.SqlState, ex.ConstraintName, ex);
		}
	}

	protected Task<IReadOnlyList<T>> QueryAsync<T> (string sql, object? param, CancellationToken cancellationToken)
		=> WithConnectionAsync<IReadOnlyList<T>> (async (connection, transaction) => (await connection.QueryAsync<T> (new CommandDefinition (sql, param, transaction, cancellationToken: cancellationToken)).ConfigureAwait (false)).AsList (), cancellationToken);

	protected Task<T?> QueryFirstOrDefaultAsync<T> (string sql, object? param, CancellationToken cancellationToken)
		=> WithConnectionAsync ((connection, transaction) => connection.QueryFirstOrDefaultAsync<T> (new CommandDefinition (sql, param, transaction, cancellationToken: cancellationToken)), cancellationToken);

	protected Task<T> ExecuteScalarAsync<T> (string sql, object? param, CancellationToken cancellationToken)
		=> WithConnectionAsync ((connection, transaction) => connection.ExecuteScalarAsync<T> (new CommandDefinition (sql, param, transaction, cancellationToken: cancellationToken)), cancellationToken);

	protected Task<int> ExecuteAsync (string sql, object? param, CancellationToken cancellationToken)
		=> WithConnectionAsync ((connection, transaction) => connection.ExecuteAsync (new CommandDefinition (sql, param, transaction, cancellationToken: cancellationToken)), cancellationToken);

	/// <summary>
	/// Removes duplicates and maps null to an empty array, so [1, 2, 1] gives [1, 2].
	/// </summary>
	protected static T[] ToArray<T> (IEnumerable<T>? values)
		=> values?.Distinct ().ToArray () ?? Array.Empty<T> ();
}
