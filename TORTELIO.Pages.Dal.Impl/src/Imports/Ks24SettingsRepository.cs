/*
 * Reads message settings for a set of keys from a separate PostgreSQL database whose connection
 * string is passed in on each call. GetMessageSettingsAsync opens a new Npgsql connection for the
 * call, logs each step, and hands the open connection to QueryAsync. QueryAsync runs one Dapper
 * query and folds the rows into a dictionary keyed by setting key. Any failure other than
 * cancellation is logged and rethrown as InvalidOperationException naming the step that failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Extensions.Logging;
using Npgsql;
using TORTELIO.Pages.Dal.Imports;

namespace TORTELIO.Pages.Dal.Impl.Imports
{

/// <summary>
/// Отдельная, по переданной строке подключения, связь с БД КС24.
/// </summary>
public sealed class Ks24SettingsRepository: IKs24SettingsRepository
{
	readonly ILogger<Ks24SettingsRepository> _logger;

	public Ks24SettingsRepository (ILogger<Ks24SettingsRepository> logger) => _logger = logger;

	public async Task<IReadOnlyDictionary<string, string?>> GetMessageSettingsAsync (string connectionString, IReadOnlyCollection<string> keys, CancellationToken cancellationToken = default)
	{
		// With no connection string or no keys, an empty dictionary is returned without
		// connecting; the ordinal comparer makes key lookups case-sensitive.
		if (string.IsNullOrWhiteSpace (connectionString) || keys == null || keys.Count == 0)
			return new Dictionary<string, string?> (StringComparer.Ordinal);

		// stage is updated before each step, so the catch reports the last step reached.
		var stage = "разбор строки подключения";
		try {
			var builder = new NpgsqlConnectionStringBuilder (connectionString);
			// The password is logged only as set or not set, never as its value.
			_logger.LogInformation ("БД КС24: строка подключения разобрана — Host={Host}, Port={Port}, Database={Database}, Username={Username}, пароль {Password}",
				builder.Host, builder.Port, builder.Database, builder.Username, string.IsNullOrEmpty (builder.Password) ? "не задан" : "задан");

			stage = "подключение";
			// await using disposes the connection when the method exits, including on an
			// exception.
			await using var connection = new NpgsqlConnection (builder.ConnectionString);
			await connection.OpenAsync (cancellationToken).ConfigureAwait (false);
			_logger.LogInformation ("БД КС24: подключение открыто, PostgreSQL {Version}", connection.PostgreSqlVersion);

			stage = "запрос MessageSettings";
			var result = await QueryAsync (connection, keys, cancellationToken).ConfigureAwait (false);
			_logger.LogInformation ("БД КС24: MessageSettings — строк {Count}, ключи: {Keys}", result.Count, string.Join (", ", result.Keys));

			return result;
		} catch (Exception ex) when (!(ex is OperationCanceledException)) {
			_logger.LogError (ex, "БД КС24: ошибка на этапе «{Stage}»: {Message}", stage, ex.Message);
			throw new InvalidOperationException ("КС24 database, stage '" + stage + "': " + ex.Message, ex);
		}
	}

	static async Task<IReadOnlyDictionary<string, string?>> QueryAsync (NpgsqlConnection connection, IReadOnlyCollection<string> keys, CancellationToken cancellationToken)
	{
		// DISTINCT ON keeps one row per Key: rows with a non-empty Lang or a blank Value are
		// dropped, and the ordering puts rows with an empty Host first. For example, if a key has
		// one row with Host set and one without, the row without Host wins. Reading Lang and Host
		// through to_jsonb yields NULL, then an empty string, when the table has no such column.
		const string command = @"SELECT DISTINCT ON (m.""Key"") m.""Key"" AS ""Key"", m.""Value"" AS ""Value"" FROM public.""MessageSettings"" m
				WHERE m.""Key"" = ANY(@keys)
					AND COALESCE(TRIM(to_jsonb(m) ->> 'Lang'), '') = ''
					AND COALESCE(TRIM(m.""Value""), '') <> ''
				ORDER BY m.""Key"", (COALESCE(TRIM(to_jsonb(m) ->> 'Host'), '') = '') DESC";

		// Keys are passed as an array so that ANY(@keys) receives them as a PostgreSQL array
		// parameter.
		var rows = await connection.QueryAsync<Ks24SettingRow> (
			new CommandDefinition (command, new { keys = keys.ToArray () }, cancellationToken: cancellationToken)).ConfigureAwait (false);

		var result = new Dictionary<string, string?> (StringComparer.Ordinal);
		foreach (var row in rows) {
			// Rows with a null Key are skipped; DISTINCT ON gives at most one row per key, so no
			// entry is overwritten.
			if (row.Key != null)
				result[row.Key] = row.Value;
		}

		return result;
	}
}

/// <summary>
/// Dapper fills this row from the Key and Value column aliases.
/// </summary>
internal sealed class Ks24SettingRow
{
	public string? Key { get; set; }
	public string? Value { get; set; }
}
}
