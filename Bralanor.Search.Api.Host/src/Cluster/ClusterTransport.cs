/*
 * Sends JSON POST requests to other cluster nodes over one shared HttpClient. A non-success
 * status, a timeout, an HTTP error or malformed JSON all come back as null rather than an
 * exception, so callers read null as "node did not answer". Cancellation requested by the caller
 * is not caught and propagates.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Bralanor.Search.Core.Common.Interfaces;

namespace Bralanor.Search.Api.Host.Cluster;

/// <summary>
/// HTTP-транспорт межузлового обмена. Таймауты разделены на подключение и целиком на запрос, время
/// ожидания ограничено отдельно от CancellationToken запроса: отсутствие ответа означает недоступность
/// узла, а не отмену вызывающей задачи. CancellationToken сцепляется, чтобы остановка процесса раньше
/// таймаута прерывала исходящие запросы.
/// </summary>
public sealed class ClusterTransport : IClusterTransport, IDisposable
{
    /// <summary>
    /// Web defaults mean camelCase property names and case-insensitive reading.
    /// </summary>
    private static readonly JsonSerializerOptions _options = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _client;
    private readonly ClusterSettings _settings;
    private readonly ClusterSecurity _security;
    private readonly ILocalLogger _logger;

    public ClusterTransport(ClusterSettings settings, ClusterSecurity security, ILocalLogger logger)
    {
        _settings = settings;
        _security = security;
        _logger = logger;

        // ConnectTimeout bounds only connection setup. Pooled connections are recycled every two
        // minutes so that address changes are picked up.
        var handler = new SocketsHttpHandler { ConnectTimeout = settings.ConnectTimeout, PooledConnectionLifetime = TimeSpan.FromMinutes(2) };
        // With an infinite client timeout, only the linked token bounds each request.
        _client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
    }

    /// <summary>
    /// The default deadline is RequestTimeout; ClusterStateService passes a longer one when
    /// forwarding proposals.
    /// </summary>
    public Task<TResponse> SendAsync<TRequest, TResponse>(string address, string path, TRequest request, CancellationToken cancellationToken)
        where TResponse : class
        => SendAsync<TRequest, TResponse>(address, path, request, _settings.RequestTimeout, cancellationToken);

    public async Task<TResponse> SendAsync<TRequest, TResponse>(string address, string path, TRequest request, TimeSpan timeout, CancellationToken cancellationToken)
        where TResponse : class
    {
        // The token fires either on caller cancellation or when the timeout elapses, and the catch
        // filter below tells the two apart.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(timeout);

        try
        {
            using var message = new HttpRequestMessage(HttpMethod.Post, address + path);
            message.Content = JsonContent.Create(request, options: _options);
            // Security is applied after the content is set, so it sees the complete message.
            _security.Apply(message);

            using var response = await _client.SendAsync(message, timeoutSource.Token).ConfigureAwait(false);

            if(!response.IsSuccessStatusCode)
            {
                _logger.Debug($"Cluster request {path} to {address} failed: {(int)response.StatusCode}");
                return null;
            }

            // The body is read under the same deadline, and a JSON null body also yields null.
            return await response.Content.ReadFromJsonAsync<TResponse>(_options, timeoutSource.Token).ConfigureAwait(false);
        }
        catch(OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Сработал таймаут запроса, а не отмена вызывающей задачи.
            _logger.Debug($"Cluster request {path} to {address} timed out");
            return null;
        }
        catch(HttpRequestException exception)
        {
            _logger.Debug($"Cluster request {path} to {address} failed: {exception.Message}");
            return null;
        }
        catch(JsonException exception)
        {
            // Logged at Warn rather than Debug because the peer answered, but with content that
            // could not be deserialised.
            _logger.Warn($"Cluster request {path} to {address} returned an invalid response: {exception.Message}");
            return null;
        }
    }

    public void Dispose()
        => _client.Dispose();
}
