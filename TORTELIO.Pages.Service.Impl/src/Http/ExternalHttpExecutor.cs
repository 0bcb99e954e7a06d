/*
 * Wraps an HttpClient call in a retry loop whose limits come from options. The limits are clamped
 * once at construction. The loop returns a non-retryable response, or the final response whatever
 * its status, and rethrows a transport failure from the last attempt.
 */
using System.Net;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TORTELIO.Pages.Service.Options;

namespace TORTELIO.Pages.Service.Impl.Http;

/// <summary>
/// Выполняет внешний HTTP-запрос с ограниченными повторными попытками: при исключении транспорта или
/// ответе 5xx/429/408 делает до <c>ExternalHttp.MaxAttempts</c> попыток с паузой. На каждой попытке запрос
/// пересоздаётся фабрикой, так как <c>HttpRequestMessage</c> нельзя переотправлять.
/// </summary>
public sealed class ExternalHttpExecutor
{
    readonly ILogger<ExternalHttpExecutor> _logger;
    /// <summary>
    /// Clamped to the range 1..5, so a configured value of 0 still makes one attempt.
    /// </summary>
    readonly int _maxAttempts;
    /// <summary>
    /// Clamped to the range 0..30000 ms. The same fixed pause is used before every retry.
    /// </summary>
    readonly int _backoffMs;

    public ExternalHttpExecutor(IOptions<PagesAppOptions> options, ILogger<ExternalHttpExecutor> logger)
    {
        ArgumentNullException.ThrowIfNull(options);
        // If the ExternalHttp section is missing, the defaults of ExternalHttpOptions are used.
        var http = options.Value.ExternalHttp ?? new ExternalHttpOptions();
        _maxAttempts = Math.Clamp(http.MaxAttempts, 1, 5);
        _backoffMs = Math.Clamp(http.BackoffMs, 0, 30_000);
        _logger = logger;
    }

    /// <summary>
    /// Отправляет запрос. <paramref name="requestFactory"/> вызывается на каждой попытке и должен создавать
    /// свежий <see cref="HttpRequestMessage"/>. Возвращает последний полученный ответ либо пробрасывает
    /// исключение последней неудачной попытки.
    /// </summary>
    public async Task<HttpResponseMessage> SendAsync(string operation, HttpClient client,
        Func<HttpRequestMessage> requestFactory, CancellationToken cancellationToken)
    {
        HttpResponseMessage? response = null;
        Exception? error = null;
        for (var attempt = 1; attempt <= _maxAttempts; attempt++)
        {
            HttpRequestMessage request;
            try
            {
                request = requestFactory();
                response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
                // Clears any exception from an earlier attempt once a response arrives.
                error = null;

                // On the last attempt a retryable status is returned rather than thrown. With 3
                // attempts that all get 503, the third 503 response goes back to the caller.
                if (!IsRetryable(response.StatusCode) || attempt == _maxAttempts)
                    return response;

                LogRetry(operation, attempt, $"HTTP {(int)response.StatusCode}");
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException &&
                                       !cancellationToken.IsCancellationRequested)
            {
                // Only HttpRequestException or TaskCanceledException (an HttpClient timeout) reach
                // here, and only while the caller's token is not cancelled. Caller cancellation
                // and other exceptions propagate at once without a retry.
                error = ex;
                if (attempt == _maxAttempts)
                    throw;

                LogRetry(operation, attempt, ex.Message);
            }

            if (response is not null)
            {
                // Disposes a retryable response before the next attempt so its connection is
                // released.
                response.Dispose();
                response = null;
            }

            // The pause observes the token, so cancelling during the wait ends the loop with an
            // exception.
            await DelayAsync(cancellationToken).ConfigureAwait(false);
        }

        if (error is not null)
            throw error;

        throw new HttpRequestException($"HTTP-запрос '{operation}' не дал ответа после {_maxAttempts} попыток.");
    }

    static bool IsRetryable(HttpStatusCode status) =>
        (int)status >= 500 || status == HttpStatusCode.TooManyRequests || status == HttpStatusCode.RequestTimeout;

    /// <summary>
    /// With zero backoff the next attempt starts immediately.
    /// </summary>
    Task DelayAsync(CancellationToken cancellationToken) =>
        _backoffMs > 0 ? Task.Delay(_backoffMs, cancellationToken) : Task.CompletedTask;

    void LogRetry(string operation, int attempt, string reason)
    {
        // Checks the log level first, so the arguments are not formatted when warnings are off.
        if (_logger.IsEnabled(LogLevel.Warning))
            _logger.LogWarning("Внешний вызов '{Operation}' не удался, попытка {Attempt}/{Max}: {Reason}",
                operation, attempt, _maxAttempts, reason);
    }
}
