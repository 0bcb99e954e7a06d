/*
 * Applies SQL scripts embedded in this assembly and records them in a Flyway-style
 * flyway_schema_history table. MigrateAsync loads the scripts and orders them by numeric version,
 * then takes a PostgreSQL advisory lock on a single connection. It creates the history table if
 * needed and applies, one transaction per script, each script whose normalized version key is not
 * yet recorded. A failed history row stops the run, and changed checksums of recorded scripts only
 * produce warnings.
 */
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using Dapper;
using Microsoft.Extensions.Logging;
using TORTELIO.Pages.Dal.Impl.Infrastructure;

namespace TORTELIO.Pages.Dal.Impl.Migrations;

public sealed class FlywayMigrationRunner
{
	sealed class MigrationScript
	{
		public string FileName { get; init; } = string.Empty;
		public string Version { get; init; } = string.Empty;
		public string Description { get; init; } = string.Empty;
		public string Sql { get; init; } = string.Empty;

		/// <summary>
		/// Scripts are matched to history rows by this key, so 1.0 and 1 count as the same version.
		/// </summary>
		public string VersionKey
		{
			get => VersionKeyOf (Version);
		}

		public long[] VersionParts
		{
			get => Version.Split ('.').Select (p => long.Parse (p, CultureInfo.InvariantCulture)).ToArray ();
		}
	}

	sealed class AppliedMigration
	{
		public string? Version { get; set; }
		public int? Checksum { get; set; }
		public bool Success { get; set; }
	}

	sealed class VersionComparer : IComparer<long[]?>
	{
		public static readonly VersionComparer Instance = new ();

		/// <summary>
		/// Compares part by part and pads the shorter version with zeros, so 1.2 equals 1.2.0 and
		/// 1.10 sorts after 1.9.
		/// </summary>
		public int Compare (long[]? x, long[]? y)
		{
			x ??= Array.Empty<long> ();
			y ??= Array.Empty<long> ();
			for (var i = 0; i < Math.Max (x.Length, y.Length); i++) {
				var xp = i < x.Length ? x[i] : 0;
				var yp = i < y.Length ? y[i] : 0;
				if (xp != yp) {
					return xp.CompareTo (yp);
				}
			}

			return 0;
		}
	}

	/// <summary>
	/// Matches names such as V1_2__add_pages.sql: version digits separated by dots or underscores,
	/// two underscores, then a description. Resources that don't match are skipped.
	/// </summary>
	static readonly Regex ScriptName = new (
		@"^V(?<version>\d+(?:[._]\d+)*)__(?<description>.+)\.sql$",
		RegexOptions.Compiled | RegexOptions.CultureInvariant,
		TimeSpan.FromSeconds (1));
	/// <summary>
	/// Holding this advisory lock key for the whole run makes concurrent runners against the same
	/// database apply scripts one at a time.
	/// </summary>
	const long AdvisoryLockKey = 23141766461351283L;
	const string HistoryTable = "flyway_schema_history";
	const string InstalledBy = "r7-pages-api";
	const string BaselineDescription = "<< Flyway Baseline >>";

	readonly PagesConnectionFactory _connectionFactory;
	readonly ILogger<FlywayMigrationRunner> _logger;

	public FlywayMigrationRunner (PagesConnectionFactory connectionFactory, ILogger<FlywayMigrationRunner> logger)
	{
		_connectionFactory = connectionFactory;
		_logger = logger;
	}

	/// <summary>
	/// Applies pending embedded scripts to <see cref="PagesDbOptions.ConnectionString"/>.
	/// </summary>
	public async Task<int> MigrateAsync (CancellationToken cancellationToken = default)
	{
		var scripts = LoadScripts ();
		await using var connection = await _connectionFactory.OpenAsync (cancellationToken).ConfigureAwait (false);
		// With this setting, backslashes in ordinary string literals in the scripts are taken
		// literally.
		await connection.ExecuteAsync ("SET standard_conforming_strings = on").ConfigureAwait (false);
		// The session-level lock waits for any other holder, belongs to this connection, and is
		// released in the finally block.
		await connection.ExecuteAsync ("SELECT pg_advisory_lock(@key)", new { key = AdvisoryLockKey }).ConfigureAwait (false);
		try {
			await EnsureHistoryAsync (connection).ConfigureAwait (false);
			var applied = await LoadAppliedAsync (connection).ConfigureAwait (false);
			var count = 0;
			// Only recorded keys are skipped, so a missing script is still applied even if its
			// version is lower than one already applied.
			foreach (var script in scripts.Where (s => !applied.ContainsKey (s.VersionKey))) {
				await ApplyAsync (connection, script, cancellationToken).ConfigureAwait (false);
				count++;
			}

			WarnOnChecksumMismatch (scripts, applied);
			return count;
		}
		finally {
			await connection.ExecuteAsync ("SELECT pg_advisory_unlock(@key)", new { key = AdvisoryLockKey }).ConfigureAwait (false);
		}
	}

	static List<MigrationScript> LoadScripts ()
	{
		var assembly = typeof (FlywayMigrationRunner).Assembly;
		var scripts = new List<MigrationScript> ();
		foreach (var resource in assembly.GetManifestResourceNames ().Where (n => n.StartsWith ("TORTELIO.Pages.Dal.Impl.Migrations.Scripts.", StringComparison.Ordinal))) {
			var fileName = resource["TORTELIO.Pages.Dal.Impl.Migrations.Scripts.".Length..];
			var match = ScriptName.Match (fileName);
			if (!match.Success) {
				continue;
			}

			scripts.Add (new MigrationScript {
				FileName = fileName,
				Version = match.Groups["version"].Value.Replace ('_', '.'),
				Description = match.Groups["description"].Value.Replace ('_', ' '),
				Sql = ReadResource (assembly, resource)
			});
		}

		// VersionParts parses each part as a long, so 1.10 gives [1, 10] and ordering is numeric.
		// A part too large for long throws.
		return scripts.OrderBy (s => s.VersionParts, VersionComparer.Instance).ToList ();
	}

	static string ReadResource (Assembly assembly, string resource)
	{
		using var stream = assembly.GetManifestResourceStream (resource) ?? throw new InvalidOperationException ($"Нет ресурса {resource}");
		using var reader = new StreamReader (stream);
		return reader.ReadToEnd ();
	}

	async Task EnsureHistoryAsync (Npgsql.NpgsqlConnection connection)
	{
		// to_regclass returns null rather than failing when the table is absent from the current
		// schema.
		if (await connection.ExecuteScalarAsync<bool> ("SELECT to_regclass(current_schema() || '.flyway_schema_history') IS NOT NULL").ConfigureAwait (false)) {
			return;
		}

		// This is checked before the history table is created, which would otherwise count itself.
		var hasTables = await connection.ExecuteScalarAsync<bool> ("SELECT EXISTS (SELECT 1 FROM information_schema.tables WHERE table_schema = current_schema())").ConfigureAwait (false);
		await connection.ExecuteAsync (@"CREATE TABLE flyway_schema_history (
					installed_rank INT NOT NULL CONSTRAINT flyway_schema_history_pk PRIMARY KEY,
					version VARCHAR(50), description VARCHAR(200) NOT NULL, type VARCHAR(20) NOT NULL,
					script VARCHAR(1000) NOT NULL, checksum INTEGER, installed_by VARCHAR(100) NOT NULL,
					installed_on TIMESTAMP NOT NULL DEFAULT now(), execution_time INTEGER NOT NULL, success BOOLEAN NOT NULL);
				CREATE INDEX flyway_schema_history_s_idx ON flyway_schema_history (success);").ConfigureAwait (false);
		// An empty schema gets no baseline, so every script runs.
		if (!hasTables) {
			return;
		}

		// The baseline version 0 keys to "0", so only a script versioned 0 or 0.0 would be treated
		// as already applied.
		await connection.ExecuteAsync (@"INSERT INTO flyway_schema_history (installed_rank, version, description, type, script, checksum, installed_by, execution_time, success)
				VALUES (1, '0', @d, 'BASELINE', @d, NULL, @by, 0, true)", new { d = BaselineDescription, by = InstalledBy }).ConfigureAwait (false);
		_logger.LogInformation ("Р7-Страницы: создана таблица {Table} с baseline 0", HistoryTable);
	}

	static async Task<Dictionary<string, AppliedMigration>> LoadAppliedAsync (Npgsql.NpgsqlConnection connection)
	{
		var rows = await connection.QueryAsync<AppliedMigration> ("SELECT version AS \"Version\", checksum AS \"Checksum\", success AS \"Success\" FROM flyway_schema_history WHERE version IS NOT NULL").ConfigureAwait (false);
		// Any row with success false aborts before anything is applied, and the caller's finally
		// block still releases the lock.
		var failed = rows.FirstOrDefault (r => !r.Success);
		if (failed != null) {
			throw new InvalidOperationException ($"В {HistoryTable} есть неуспешная миграция версии {failed.Version}: требуется ручное исправление");
		}

		// When two rows share a normalized key, the first returned row is kept.
		return rows.GroupBy (r => VersionKeyOf (r.Version)).ToDictionary (g => g.Key, g => g.First ());
	}

	async Task ApplyAsync (Npgsql.NpgsqlConnection connection, MigrationScript script, CancellationToken cancellationToken)
	{
		var stopwatch = System.Diagnostics.Stopwatch.StartNew ();
		await using var transaction = await connection.BeginTransactionAsync (cancellationToken).ConfigureAwait (false);
		// The script and its history row share one transaction, so a failing script leaves no
		// history row. A commandTimeout of 0 removes the time limit for long scripts.
		await connection.ExecuteAsync (new CommandDefinition (script.Sql, transaction: transaction, commandTimeout: 0, flags: CommandFlags.Buffered, cancellationToken: cancellationToken)).ConfigureAwait (false);
		// Ranks continue after the current maximum, so baseline 1 is followed by the first script
		// at 2.
		var rank = await connection.ExecuteScalarAsync<int> ("SELECT COALESCE(MAX(installed_rank), 0) + 1 FROM flyway_schema_history", null, transaction).ConfigureAwait (false);
		await connection.ExecuteAsync (@"INSERT INTO flyway_schema_history (installed_rank, version, description, type, script, checksum, installed_by, execution_time, success)
				VALUES (@rank, @version, @description, 'SQL', @fileName, @checksum, @by, @time, true)", new {
				rank,
				script.Version,
				script.Description,
				script.FileName,
				checksum = FlywayChecksum.Calculate (script.Sql),
				by = InstalledBy,
				time = (int)stopwatch.ElapsedMilliseconds
			}, transaction).ConfigureAwait (false);
		await transaction.CommitAsync (cancellationToken).ConfigureAwait (false);
		_logger.LogInformation ("Р7-Страницы: применена миграция {Script} за {Ms} мс", script.FileName, stopwatch.ElapsedMilliseconds);
	}

	void WarnOnChecksumMismatch (IEnumerable<MigrationScript> scripts, Dictionary<string, AppliedMigration> applied)
	{
		// Checksums are not computed when warnings would not be logged.
		if (!_logger.IsEnabled (LogLevel.Warning)) {
			return;
		}

		foreach (var script in scripts) {
			if (applied.TryGetValue (script.VersionKey, out var row) && row.Checksum.HasValue && row.Checksum.Value != FlywayChecksum.Calculate (script.Sql)) {
				_logger.LogWarning ("Р7-Страницы: контрольная сумма миграции {Script} отличается от {Table}", script.FileName, HistoryTable);
			}
		}
	}

	static string VersionKeyOf (string? version)
	{
		// Parsing drops leading zeros and trailing zero parts are removed, so "01.2.0" gives "1.2"
		// and "0.0" gives "0". An empty version gives an empty key, and a non-numeric part throws.
		var parts = (version ?? string.Empty).Split ('.', StringSplitOptions.RemoveEmptyEntries).Select (p => long.Parse (p, CultureInfo.InvariantCulture).ToString (CultureInfo.InvariantCulture)).ToList ();
		while (parts.Count > 1 && parts[^1] == "0") {
			parts.RemoveAt (parts.Count - 1);
		}

		return string.Join ('.', parts);
	}
}
