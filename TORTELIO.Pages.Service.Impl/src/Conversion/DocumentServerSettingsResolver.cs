/*
 * Works out the Document Server address, JWT secret and JWT header for each conversion. Values set
 * in the Pages:DocumentServer options win, and only what is missing (a blank URL or a null secret)
 * is looked up in the KS24 database through IKs24SettingsRepository. A missing URL falls back to
 * Ks24DefaultUrl unless the database read itself failed. Database results are cached in fields
 * guarded by a semaphore: for the configured period on success and for 30 seconds after a problem.
 * The chosen sources are logged only when they change.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TORTELIO.Pages.Dal.Imports;
using TORTELIO.Pages.Service.Conversion;
using TORTELIO.Pages.Service.Options;

namespace TORTELIO.Pages.Service.Impl.Conversion
{
    /// <summary>
    /// Настройки Document Server. Адрес и JWT-секрет можно задать явно в конфигурации или
    /// взять из БД КС24 — как это делает штатный <c>DocumentServerService</c>: ключ
    /// <c>documentServerUrl</c> и <c>files.docservice.secret</c> хранятся в
    /// <c>MessageSettings</c> (<see cref="IKs24SettingsRepository"/>).
    ///
    /// Опциональность важна не только для таблицы БД, но и для порядка старта: конвертер
    /// может быть доступен из корневого контейнера композиции, после Ks24Composition.
    /// Тогда чтение БД остаётся ленивым, а БД, которая запускается позже, не ломает
    /// конвертацию для явно настроенного Document Server.
    /// </summary>
    public sealed class DocumentServerSettingsResolver
    {
        /// <summary>
        /// Key names used both for the database query and for lookups in its result.
        /// </summary>
        public const string UrlKey = "documentServerUrl";
        public const string SecretKey = "files.docservice.secret";

        /// <summary>Адрес Document Server по умолчанию для разворачиваний КС24.</summary>
        public const string Ks24DefaultUrl = "http://127.0.0.1:8083";

        private readonly IOptions<PagesAppOptions> _options;
        private readonly IKs24SettingsRepository _solnolix;
        private readonly ILogger<DocumentServerSettingsResolver> _logger;
        /// <summary>
        /// _ks24Settings, _ks24Problem and the expiry time are written together under _lock.
        /// _ks24Problem is non-null when the last read could not run or failed, and GetAsync reads
        /// it to word its messages and to skip the default URL.
        /// </summary>
        private IReadOnlyDictionary<string, string> _ks24Settings;
        private DateTime _ks24SettingsUntil;
        private string _ks24Problem;
        /// <summary>
        /// Last logged sources text, compared so that the same log line is not repeated on every
        /// call.
        /// </summary>
        private string _lastSourcesLog;
        private readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);

        public DocumentServerSettingsResolver(
            IOptions<PagesAppOptions> options,
            IKs24SettingsRepository solnolix,
            ILogger<DocumentServerSettingsResolver> logger)
        {
            _options = options;
            _solnolix = solnolix;
            _logger = logger;
        }

        public async Task<DocumentServerSettings> GetAsync(CancellationToken cancellationToken = default)
        {
            var options = _options.Value.DocumentServer ?? new DocumentServerOptions();

            var url = options.Url;
            var secret = options.Secret;
            // An empty secret differs from a null one: "" turns JWT off explicitly and stops the
            // database lookup, while null means the secret still has to be found. A blank URL, by
            // contrast, counts as unset.
            string urlSource = string.IsNullOrWhiteSpace(url) ? null : "настройка Pages:DocumentServer:Url";
            string secretSource = secret == null ? null : (secret.Length == 0
                ? "настройка Pages:DocumentServer:Secret (пустая — без JWT)"
                : "настройка Pages:DocumentServer:Secret");

            // The database is consulted only when something is still missing; with both URL and
            // secret configured it is never read.
            if (urlSource == null || secretSource == null)
            {
                var solnolix = await GetKs24SettingsAsync(options, cancellationToken).ConfigureAwait(false);
                if (urlSource == null)
                {
                    // TryGetValue overwrites url and sets it to null when the key is absent.
                    if (solnolix.TryGetValue(UrlKey, out url) && !string.IsNullOrWhiteSpace(url))
                        urlSource = $"БД КС24, MessageSettings.{UrlKey}";
                    else if (_ks24Problem == null)
                    {
                        // The default address is used only when the database was read successfully
                        // but had no usable entry. After a read problem, url stays empty and the
                        // error below is thrown.
                        url = Ks24DefaultUrl;
                        urlSource = $"адрес КС24 по умолчанию: в БД КС24 нет записи {UrlKey}";
                    }
                }
                // A secret missing from the database leaves secret null, which becomes an empty
                // Secret and so no JWT.
                if (secretSource == null)
                    secretSource = solnolix.TryGetValue(SecretKey, out secret) && !string.IsNullOrEmpty(secret)
                        ? $"БД КС24, MessageSettings.{SecretKey}"
                        : "не найден ни в настройках, ни в БД КС24 (" + (_ks24Problem ?? $"нет записи {SecretKey}") + ") — без JWT";
            }

            // Reached when the URL is unset in configuration and the database is missing,
            // unreachable or failed; the message carries the recorded problem.
            if (string.IsNullOrWhiteSpace(url))
            {
                _logger.LogError(
                    "Document Server: адрес не определён — Pages:DocumentServer:Url не задан, из БД КС24 прочитать не удалось: {Problem}",
                    _ks24Problem);
                throw new DocumentConversionException(
                    "Document Server address is not configured: Pages:DocumentServer:Url is empty and "
                    + (_ks24Problem ?? "documentServerUrl is not found"));
            }

            // Адрес и лимиты — не секреты (секрет JWT намеренно не пишется):
            // их видно и оператор, и поддержка, когда конвертация вдруг уходит
            // не туда. Пишем только при изменении, чтобы не шуметь в каждом запуске.
            var sources = $"Url={url.Trim()} ({urlSource}); Secret: {secretSource}";
            // The whole sources text is compared, so a change in either URL or source wording
            // produces one new log line.
            if (!string.Equals(sources, _lastSourcesLog, StringComparison.Ordinal))
            {
                _lastSourcesLog = sources;
                _logger.LogInformation("Document Server: {Sources}", sources);
            }

            // The URL is trimmed and loses trailing slashes so callers can append paths such as
            // "/ConvertService.ashx"; JwtHeader defaults to Authorization.
            return new DocumentServerSettings
            {
                Url = url.Trim().TrimEnd('/'),
                Secret = secret ?? string.Empty,
                JwtHeader = string.IsNullOrWhiteSpace(options.JwtHeader) ? "Authorization" : options.JwtHeader,
            };
        }

        private async Task<IReadOnlyDictionary<string, string>> GetKs24SettingsAsync(
            DocumentServerOptions options, CancellationToken cancellationToken)
        {
            // Fast path without the lock. The check is repeated after the lock is acquired, so
            // concurrent callers waiting on an expired cache trigger only one database read.
            if (_ks24Settings != null && _ks24SettingsUntil > DateTime.UtcNow)
                return _ks24Settings;

            await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                if (_ks24Settings != null && _ks24SettingsUntil > DateTime.UtcNow)
                    return _ks24Settings;

                // Starts as an empty map, so a missing connection string or a failed read still
                // returns a usable, empty result.
                IReadOnlyDictionary<string, string> settings = new Dictionary<string, string>(StringComparer.Ordinal);
                string problem = null;
                var connectionString = options.Ks24ConnectionString;
                if (string.IsNullOrWhiteSpace(connectionString))
                {
                    problem = "Pages:DocumentServer:Ks24ConnectionString is not set";
                    _logger.LogWarning("Document Server: Pages:DocumentServer:Ks24ConnectionString не задан — настройки из БД КС24 не читаются");
                }
                else
                {
                    var database = DescribeConnection(connectionString);
                    try
                    {
                        // Only the two keys are requested.
                        settings = await _solnolix
                            .GetMessageSettingsAsync(connectionString, new[] { UrlKey, SecretKey }, cancellationToken)
                            .ConfigureAwait(false);
                        _logger.LogInformation(
                            "Document Server: прочитаны настройки БД КС24 ({Database}): {UrlKey} — {UrlFound}, {SecretKey} — {SecretFound}",
                            database,
                            UrlKey, settings.TryGetValue(UrlKey, out var urlFound) && !string.IsNullOrWhiteSpace(urlFound) ? "найден: " + urlFound : "не найден",
                            SecretKey, settings.TryGetValue(SecretKey, out var secretFound) && !string.IsNullOrEmpty(secretFound) ? "найден" : "не найден");
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // БД может быть не готова — это само по себе не ошибка конвертации:
                        // если конфигурация задаёт Url, секрет не нужен.
                        // Кэшируем на короткий срок, чтобы не долбиться в БД при каждой конвертации.
                        problem = "КС24 settings could not be read (" + ex.GetType().Name + ": " + ex.Message + ")";
                        _logger.LogError(ex,
                            "Document Server: не удалось прочитать настройки из БД КС24 ({Database})",
                            database);
                    }
                }

                _ks24Settings = settings;
                _ks24Problem = problem;
                // Successful reads are cached for SettingsCacheSeconds with a floor of 10, so 0
                // gives 10 s and 300 gives 300 s. Any problem, a missing connection string
                // included, is cached for 30 s so that it is retried soon.
                var cacheSeconds = problem == null
                    ? Math.Max(10, options.SettingsCacheSeconds)
                    : 30;
                _ks24SettingsUntil = DateTime.UtcNow.AddSeconds(cacheSeconds);
                return settings;
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// Host/Database из строки подключения для журнала. Пароли сюда не попадают:
        /// из строки берутся только эти два ключа.
        /// </summary>
        private static string DescribeConnection(string connectionString)
        {
            string host = null, port = null, database = null;
            // Example: "Host=db1;Port=5432;Database=ks;Password=x" gives "Host=db1:5432,
            // Database=ks". Keys match case-insensitively, values split at the first '=', and
            // missing parts show as "?".
            foreach (var part in connectionString.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var eq = part.IndexOf('=', StringComparison.Ordinal);
                if (eq <= 0) continue;
                var key = part.Substring(0, eq).Trim().ToLowerInvariant();
                var value = part[(eq + 1)..].Trim();
                switch (key)
                {
                    case "host" or "server":
                        host = value;
                        break;
                    case "port":
                        port = value;
                        break;
                    case "database" or "db":
                        database = value;
                        break;
                }
            }
            return $"Host={host ?? "?"}{(port == null ? string.Empty : ":" + port)}, Database={database ?? "?"}";
        }
    }

    /// <summary>
    /// Resolved settings passed to the converter. Secret is never null, and empty means no JWT.
    /// </summary>
    public sealed class DocumentServerSettings
    {
        public string Url { get; init; }
        public string Secret { get; init; }
        public string JwtHeader { get; init; }
    }
}
