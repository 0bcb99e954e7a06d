/*
 * Converts a byte array from one file type to another by handing it to Document Server. The bytes
 * are parked in IConversionSourceStore under a token and exposed as a URL built from
 * configuration, and Document Server is asked through ConvertService.ashx to fetch and convert
 * them. ConvertAsync gets the address and secret from DocumentServerSettingsResolver, then repeats
 * RequestAsync once a second with the same key until a reply reports an error or a finished
 * result, or the deadline passes; a finished result is fetched with DownloadAsync. Parse accepts
 * both XML and JSON replies, and EncodeJwt signs each request when a secret is set. The parked
 * source is removed on every exit, and failures other than cancellation surface as
 * DocumentConversionException.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;
using TORTELIO.Pages.Service.Conversion;
using TORTELIO.Pages.Service.Options;

namespace TORTELIO.Pages.Service.Impl.Conversion
{
    /// <summary>
    /// Стандартная конвертация документов через Document Server.
    ///
    /// Document Server забирает исходный файл по заранее отданной HTTP-ссылке,
    /// поэтому исходный файл временно публикуется через специальный promotion-маршрут.
    /// При этом JWT защищает только HTTP-API Document Server. Если токен подписан
    /// ошибочным секретом, получатель конвертации бессмысленен: исходный файл успешно
    /// скачивается, но ответ приходит с ошибкой mime/JWT или не приходит вовсе.
    /// Поэтому JWT строится поверх точного JSON-запроса, который затем отправляется.
    /// </summary>
    public sealed class DocumentConversionService : IDocumentConversionService
    {
        /// <summary>Базовый путь временной выдачи источника для <see cref="IConversionSourceStore"/>.</summary>
        public const string SourcePath = "/v1/conversion/source/";

        private readonly DocumentServerSettingsResolver _settings;
        private readonly IConversionSourceStore _sources;
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly IOptions<PagesAppOptions> _options;
        private readonly ILogger<DocumentConversionService> _logger;

        public DocumentConversionService(
            DocumentServerSettingsResolver settings,
            IConversionSourceStore sources,
            IHttpClientFactory httpClientFactory,
            IOptions<PagesAppOptions> options,
            ILogger<DocumentConversionService> logger)
        {
            _settings = settings;
            _sources = sources;
            _httpClientFactory = httpClientFactory;
            _options = options;
            _logger = logger;
        }

        public async Task<byte[]> ConvertAsync(
            byte[] source,
            string fileType,
            string outputType,
            string title,
            CancellationToken cancellationToken = default)
        {
            // These checks run before the try, so bad arguments surface as ArgumentException
            // rather than DocumentConversionException, and nothing is published or logged.
            if (source == null || source.Length == 0)
                throw new ArgumentException("Source is empty", nameof(source));
            if (string.IsNullOrWhiteSpace(fileType))
                throw new ArgumentException("File type is required", nameof(fileType));
            if (string.IsNullOrWhiteSpace(outputType))
                throw new ArgumentException("Output type is required", nameof(outputType));

            // A missing DocumentServer section falls back to default options. The timeout has a
            // 10-second floor: TimeoutSeconds of 5 or 0 gives 10 s, and 120 gives 120 s. It bounds
            // the polling loop and also sets how long the source stays published.
            var options = _options.Value.DocumentServer ?? new DocumentServerOptions();
            var timeout = TimeSpan.FromSeconds(Math.Max(10, options.TimeoutSeconds));

            // Normalises extensions, so " .DOCX" and "docx" both become "docx"; a blank title then
            // defaults to a name such as "document.docx".
            fileType = fileType.Trim().TrimStart('.').ToLowerInvariant();
            outputType = outputType.Trim().TrimStart('.').ToLowerInvariant();
            title = string.IsNullOrWhiteSpace(title) ? $"document.{fileType}" : title;
            // Short id made from the first 8 hex digits of a GUID; it only ties this call's log
            // lines together and is unrelated to the conversion key.
            var id = Guid.NewGuid().ToString("N")[..8];
            var stopwatch = Stopwatch.StartNew();
            // stage is updated before each step so the catch blocks can say where a failure
            // happened. token stays null until the source is published, which tells the finally
            // block whether there is anything to remove.
            var stage = "настройки Document Server";
            string token = null;

            _logger.LogInformation("Конвертация {Id}: старт {From} -> {To}, файл «{Title}», {Bytes} байт",
                id, fileType, outputType, title, source.Length);

            try
            {
                // Resolving happens inside the try, so a missing address is logged with the first
                // stage name before it is rethrown.
                var settings = await _settings.GetAsync(cancellationToken).ConfigureAwait(false);
                _logger.LogInformation(
                    "Конвертация {Id}: Document Server {Url}, JWT {Jwt} (заголовок {Header}), предел {Timeout} с",
                    id,
                    settings.Url,
                    string.IsNullOrEmpty(settings.Secret) ? "выключен" : "включён",
                    settings.JwtHeader,
                    (int)timeout.TotalSeconds);

                // Example: a 10 s timeout keeps the source published for 70 s, although the
                // finally block removes it earlier once this call ends.
                stage = "ссылка на исходный файл";
                // Источник отдётся Document Server'у минутой дольше предела конвертации:
                // в успехе он вынимает файл сразу, но запрос мог "осиротеть" после таймаута.
                token = _sources.Add(source, title, timeout + TimeSpan.FromMinutes(1));
                // BuildSourceUrl can throw when no base URL can be formed; the token already
                // exists at that point, and finally still removes it.
                var sourceUrl = BuildSourceUrl(options, token);
                // Only the first six characters of the token reach the log.
                _logger.LogInformation("Конвертация {Id}: исходный файл для Document Server — {SourceUrl}",
                    id, MaskToken(sourceUrl, token));

                // Document Server кэширует результат по ключу (как его документация рекомендует
                // для разных версий одного файла). Каждый запрос свежий, иначе кэш в
                // СОСТОЯНИЕ КЛЮЧА вернёт старый PDF после обновления JWT-секрета вместо новой ошибки.
                var key = Guid.NewGuid().ToString("N");
                // The named client "pages-docserver" is used both for the ConvertService posts and
                // for the result download.
                var client = _httpClientFactory.CreateClient("pages-docserver");
                // The deadline is measured from here, after the settings read and the source
                // publishing. It is checked only after a non-final reply, so a request already in
                // flight, and the download, can end past it.
                var deadline = DateTime.UtcNow + timeout;
                var attempt = 0;
                // Polls once a second. Each attempt re-posts the same payload with the same key.
                // An error code throws, endConvert with a URL returns the bytes, and anything else
                // waits one second unless the deadline has passed.
                while (true)
                {
                    attempt++;
                    stage = $"запрос ConvertService (попытка {attempt.ToString(System.Globalization.CultureInfo.InvariantCulture)})";
                    var state = await RequestAsync(client, settings, key, fileType, outputType, title, sourceUrl, cancellationToken)
                        .ConfigureAwait(false);
                    _logger.LogInformation(
                        "Конвертация {Id}: ответ ConvertService (попытка {Attempt}): endConvert={End}, percent={Percent}, error={Error}",
                        id, attempt, state.EndConvert, state.Percent, state.Error);

                    // An error code in the reply ends the conversion at once. The code is kept on
                    // the exception and paired with the DescribeError text, so -4 becomes "source
                    // download error".
                    if (state.Error != null)
                        throw new DocumentConversionException(string.Format(
                            System.Globalization.CultureInfo.InvariantCulture,
                            "Document Server conversion {0} -> {1} failed: {2} ({3})",
                            fileType, outputType, state.Error.Value, DescribeError(state.Error.Value)), state.Error.Value);

                    if (state.EndConvert)
                    {
                        // A finished reply without fileUrl is treated as a failure, not retried.
                        if (string.IsNullOrWhiteSpace(state.FileUrl))
                            throw new DocumentConversionException("Document Server returned no result url");
                        stage = "скачивание результата";
                        // The query string of the result URL is cut from the log.
                        _logger.LogInformation("Конвертация {Id}: скачиваем результат {FileUrl}",
                            id, StripQuery(state.FileUrl));
                        var result = await DownloadAsync(client, state.FileUrl, cancellationToken)
                            .ConfigureAwait(false);
                        _logger.LogInformation("Конвертация {Id}: готово, {Bytes} байт за {Ms} мс",
                            id, result.Length, stopwatch.ElapsedMilliseconds);
                        return result;
                    }

                    // The local timeout reuses code -2, the number that DescribeError maps to
                    // "timeout".
                    if (DateTime.UtcNow > deadline)
                        throw new DocumentConversionException("Document Server conversion timeout", -2);

                    // Task.Delay honours the caller's token. Cancellation here throws
                    // OperationCanceledException, which both catch blocks let through unwrapped.
                    await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken).ConfigureAwait(false);
                }
            }
            catch (DocumentConversionException ex)
            {
                // Typed failures from any stage, including those from RequestAsync and
                // DownloadAsync, are logged with the stage and rethrown unchanged.
                _logger.LogError(ex, "Конвертация {Id}: ошибка на этапе «{Stage}» через {Ms} мс: {Message}",
                    id, stage, stopwatch.ElapsedMilliseconds, ex.Message);
                throw;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Any other exception except cancellation is wrapped with the stage name, so
                // callers only need to handle DocumentConversionException and
                // OperationCanceledException.
                _logger.LogError(ex, "Конвертация {Id}: непредвиденная ошибка на этапе «{Stage}» через {Ms} мс",
                    id, stage, stopwatch.ElapsedMilliseconds);
                throw new DocumentConversionException("Conversion failed at stage '" + stage + "': " + ex.Message, ex);
            }
            finally
            {
                // Runs on success, failure and cancellation alike, so the source is published only
                // for the duration of this call.
                if (token != null) _sources.Remove(token);
            }
        }

        /// <summary>Скрывает секрет из журнала: оставляет только начало токена.</summary>
        private static string MaskToken(string url, string token)
        {
            // Tokens under 8 characters are left as they are. Longer ones keep their first six
            // characters wherever they occur in the URL, so "abcdef1234" shows as "abcdef…".
            if (token == null || token.Length < 8)
                return url;
            return url.Replace(token, token[..6] + "…", StringComparison.Ordinal);
        }

        /// <summary>Срезает параметры запроса из подписанной ссылки: в них JWT.</summary>
        private static string StripQuery(string url)
        {
            // Example: ".../out.pdf?md5=x&expires=y" is logged as ".../out.pdf?…", and a URL
            // without '?' is returned unchanged.
            var query = url.IndexOf('?', StringComparison.Ordinal);
            return query < 0 ? url : url[..query] + "?…";
        }

        private string BuildSourceUrl(DocumentServerOptions options, string token)
        {
            // An explicit SourceBaseUrl wins; otherwise the base is RedirectUrl plus
            // PublicApiPrefix.
            var baseUrl = options.SourceBaseUrl;
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                // Публикующий сайт должен быть виден из контейнера Document Server. Внешний
                // URL подходит при общем reverse proxy; если common-app доступен по внутреннему
                // Docker-hostname, его надо указать в SourceBaseUrl — ссылка URL-encoded целиком.
                var pages = _options.Value;
                if (string.IsNullOrWhiteSpace(pages.RedirectUrl))
                    throw new DocumentConversionException(
                        "Pages:DocumentServer:SourceBaseUrl (or Pages:RedirectUrl) is required to give Document Server the source file");
                baseUrl = pages.RedirectUrl.TrimEnd('/') + "/" + (pages.PublicApiPrefix ?? string.Empty).Trim('/');
            }

            // Trailing slashes are trimmed so that the leading slash of SourcePath is not doubled.
            return baseUrl.TrimEnd('/') + SourcePath + token;
        }

        private async Task<ConversionState> RequestAsync(
            HttpClient client,
            DocumentServerSettings settings,
            string key,
            string fileType,
            string outputType,
            string title,
            string sourceUrl,
            CancellationToken cancellationToken)
        {
            // async true asks Document Server to reply at once with progress, which is what lets
            // ConvertAsync poll with the same key.
            var payload = new JObject
            {
                ["async"] = true,
                ["filetype"] = fileType,
                ["key"] = key,
                ["outputtype"] = outputType,
                ["title"] = title,
                ["url"] = sourceUrl,
            };

            // Document Server принимает JWT как в теле запроса (payload.token), так и в заголовке.
            // Подпись заголовка должна покрывать именно тот payload.url, который ниже уходит в JSON.
            using var request = new HttpRequestMessage(HttpMethod.Post, settings.Url + "/ConvertService.ashx");
            // JSON is requested, but Parse still accepts XML.
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            if (!string.IsNullOrEmpty(settings.Secret))
            {
                // The JWT signs a deep clone wrapped as {"payload": ...}. The clone is taken
                // before the token field is added, so the signed data never contains the token
                // itself. The same token then goes in the header as "Bearer ..." and in the body.
                var envelope = new JObject { ["payload"] = payload.DeepClone() };
                var token = EncodeJwt(envelope, settings.Secret);
                // TryAddWithoutValidation allows a configured header name other than Authorization
                // and skips the header parser's format checks.
                request.Headers.TryAddWithoutValidation(settings.JwtHeader, "Bearer " + token);
                payload["token"] = token;
            }

            // The body is serialized compactly after the token is added, so the body and the
            // header carry the same JWT.
            request.Content = new StringContent(payload.ToString(Newtonsoft.Json.Formatting.None), Encoding.UTF8, "application/json");

            string responseText;
            try
            {
                using var response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
                // The body is read before the status check so that the text of a non-success
                // reply, cut to 500 characters, goes into the exception message.
                responseText = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                    throw new DocumentConversionException(
                        string.Format(System.Globalization.CultureInfo.InvariantCulture,
                            "Document Server returned HTTP {0} for {1}: {2}",
                            (int)response.StatusCode, request.RequestUri, Shorten(responseText)));
            }
            catch (HttpRequestException ex)
            {
                // Network failures become DocumentConversionException and carry the target URL.
                throw new DocumentConversionException("Document Server is unavailable (" + request.RequestUri + "): " + ex.Message, ex);
            }
            catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
            {
                // A TaskCanceledException without caller cancellation is taken as the HttpClient
                // timeout. Real caller cancellation passes through unchanged.
                throw new DocumentConversionException("Document Server request timeout", ex);
            }

            // Parse returns null for empty or unrecognised bodies. Such a reply is logged in
            // shortened form and fails the conversion instead of being retried.
            var state = Parse(responseText);
            if (state == null)
            {
                _logger.LogWarning("Document Server: непонятный ответ ConvertService: {Response}", Shorten(responseText));
                throw new DocumentConversionException("Unexpected Document Server response");
            }

            return state;
        }

        private static async Task<byte[]> DownloadAsync(HttpClient client, string url, CancellationToken cancellationToken)
        {
            try
            {
                // The result URL comes from Document Server, so an unparseable one raises
                // UriFormatException, which is mapped below.
                using var response = await client.GetAsync(new Uri(url), cancellationToken).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                    throw new DocumentConversionException(
                        string.Format(System.Globalization.CultureInfo.InvariantCulture,
                            "Document Server result download failed: HTTP {0}", (int)response.StatusCode));
                // The whole result is buffered in memory and returned as one array.
                return await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (HttpRequestException ex)
            {
                throw new DocumentConversionException("Document Server result download failed: " + ex.Message, ex);
            }
            catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
            {
                throw new DocumentConversionException("Document Server result download timeout", ex);
            }
            catch (UriFormatException ex)
            {
                throw new DocumentConversionException("Document Server returned invalid result url", ex);
            }
        }

        /// <summary>
        /// Разбирает ответ ConvertService: он бывает как JSON, так и XML в зависимости от
        /// запрошенного формата и версии сервера. Возвращает <c>null</c>, если формат незнаком.
        /// </summary>
        internal static ConversionState Parse(string text)
        {
            // Blank text gives null, which RequestAsync treats as an unexpected response.
            if (string.IsNullOrWhiteSpace(text)) return null;
            text = text.Trim();

            try
            {
                // A leading '<' after trimming selects XML; anything else is parsed as JSON.
                if (text.StartsWith("<", StringComparison.Ordinal))
                {
                    // XML values are looked up by element name anywhere below the root. A
                    // non-numeric Error or Percent becomes null, and EndConvert is true only for
                    // the text "true", in any letter case.
                    var root = System.Xml.Linq.XDocument.Parse(text).Root;
                    if (root == null) return null;
                    return new ConversionState
                    {
                        Error = int.TryParse(Element(root, "Error"), System.Globalization.NumberStyles.Integer,
                            System.Globalization.CultureInfo.InvariantCulture, out var error) ? error : null,
                        Percent = int.TryParse(Element(root, "Percent"), System.Globalization.NumberStyles.Integer,
                            System.Globalization.CultureInfo.InvariantCulture, out var percent) ? percent : null,
                        EndConvert = string.Equals(Element(root, "EndConvert"), "true", StringComparison.OrdinalIgnoreCase),
                        FileUrl = Element(root, "FileUrl"),
                    };
                }

                // JSON fields are read only when their token type matches: "error": -3 gives -3,
                // but "error": "-3" gives null. endConvert must be a real boolean, and a missing
                // fileUrl gives null.
                var json = JObject.Parse(text);
                var errorToken = json["error"];
                return new ConversionState
                {
                    Error = errorToken is { Type: JTokenType.Integer } ? errorToken.Value<int>() : null,
                    Percent = json["percent"] is { Type: JTokenType.Integer } ? json["percent"].Value<int>() : null,
                    EndConvert = json["endConvert"] is { Type: JTokenType.Boolean } && json["endConvert"].Value<bool>(),
                    FileUrl = json["fileUrl"]?.Value<string>(),
                };
            }
            catch (Newtonsoft.Json.JsonException) { return null; }
            catch (System.Xml.XmlException) { return null; }
            catch (FormatException) { return null; }
            catch (InvalidCastException) { return null; }
        }

        private static string Element(System.Xml.Linq.XElement root, string name)
        {
            // Returns the value of the first descendant, in document order, whose local name
            // matches while ignoring case and namespace. The root element itself is not checked,
            // and a missing element gives null.
            foreach (var element in root.Descendants())
            {
                if (string.Equals(element.Name.LocalName, name, StringComparison.OrdinalIgnoreCase))
                    return element.Value;
            }
            return null;
        }

        /// <summary>
        /// Минимальный JWT (HS256) без внешних зависимостей: подпись нужна только чтобы
        /// Document Server принял запрос, проверка подписи с именем сервиса не требуется.
        /// </summary>
        internal static string EncodeJwt(JObject payload, string secret)
        {
            // The header is fixed HS256 JSON and the body is the compact JSON of the payload. The
            // signature is HMAC-SHA256 over "header.body", keyed with the UTF-8 bytes of the
            // secret.
            var header = Base64Url(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"));
            var body = Base64Url(Encoding.UTF8.GetBytes(payload.ToString(Newtonsoft.Json.Formatting.None)));
            using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
            var signature = Base64Url(hmac.ComputeHash(Encoding.ASCII.GetBytes(header + "." + body)));
            return header + "." + body + "." + signature;
        }

        /// <summary>
        /// Base64url without padding: '+' becomes '-', '/' becomes '_' and trailing '=' is removed,
        /// so "ab+/cd==" becomes "ab-_cd".
        /// </summary>
        private static string Base64Url(byte[] bytes)
            => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        private static string DescribeError(int code)
        {
            // Only codes -1 to -10 have texts; any other value, positive ones included, is
            // described as plain "error".
            return code switch
            {
                -1 => "unknown error",
                -2 => "timeout",
                -3 => "conversion error",
                -4 => "source download error",
                -5 => "password protected",
                -6 => "database error",
                -7 => "input error",
                -8 => "invalid token",
                -9 => "cannot detect format",
                -10 => "size limit exceeded",
                _ => "error",
            };
        }

        /// <summary>
        /// Caps logged and exception text at 500 characters; null passes through.
        /// </summary>
        private static string Shorten(string text) => text != null && text.Length > 500 ? text[..500] : text;

        /// <summary>
        /// Parsed ConvertService reply. Error is set only when the server reported a numeric code,
        /// Percent is only logged, and FileUrl is used only when EndConvert is true.
        /// </summary>
        internal sealed class ConversionState
        {
            public int? Error { get; init; }
            public int? Percent { get; init; }
            public bool EndConvert { get; init; }
            public string FileUrl { get; init; }
        }
    }
}
