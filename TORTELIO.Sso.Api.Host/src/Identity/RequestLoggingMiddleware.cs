/*
 * Logs every request at Information level once the rest of the pipeline has run, with method,
 * path, response status and a text dump from GetDetails. Invoke turns on request buffering before
 * calling the next delegate. That lets GetDetails rewind and reread a body that downstream
 * handlers have already consumed. Errors raised while logging are caught and logged, so only the
 * pipeline's own exception, if any, leaves Invoke.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using TORTELIO.Storage.Server.Common.Extensions;

namespace TORTELIO.Sso.Api.Host.Identity;

internal class RequestLoggingMiddleware
{
    private readonly RequestDelegate _next;
    private readonly ILogger _logger;

    public RequestLoggingMiddleware(RequestDelegate next, ILoggerFactory loggerFactory)
    {
        _next = next;
        _logger = loggerFactory.CreateLogger<RequestLoggingMiddleware>();
    }

    public async Task Invoke(HttpContext context)
    {
        // This has to run before _next. It makes the body stream seekable, so GetDetails can read
        // Body.Length and reset Position to 0 afterwards.
        context.Request.EnableBuffering();

        try
        {
            // The finally block logs the request even when a downstream handler throws, and that
            // exception still propagates.
            await _next(context).ConfigureAwait(false);
        }
        finally
        {
            try
            {
                if (_logger.IsEnabled(LogLevel.Information))
                {
                    var path = context.Request.Path.Value;
                    var details = GetDetails(context.Request);
                    if (details.Length > 5000)
                    {
                        if (_logger.IsEnabled(LogLevel.Information))
                        {
                            _logger.LogInformation(
                                "Request {RequestMethod} {PathValue} => {ResponseStatusCode}, Request:{Content}",
                                context.Request.Method,
                                path,
                                context.Response?.StatusCode,
                                details);
                        }
                    }
                    else if (_logger.IsEnabled(LogLevel.Information))
                    {
                        _logger.LogInformation("Request {RequestMethod} {PathValue} => {ResponseStatusCode}, Request:{Content}", context.Request.Method, path, context.Response?.StatusCode, details);
                    }
                }
            }
            catch (Exception ex)
            {
                var path = context.Request.Path.Value;
                _logger.LogError(ex, "Request:{RequestMethod} {PathValue};Message:{EMessage};StackTrace:{EStackTrace}",
                context.Request?.Method,
                    path,
                ex.Message, ex.StackTrace);
            }
        }
    }

    public static string GetDetails(HttpRequest request)
    {
        switch (request.Path.Value?.ToLowerInvariantLocal())
        {
            case "/api/v2/auth/login" or "/api/v2/auth/register":
                return "Secure";
        }

        var url = $"{request.Scheme}://{request.Host}{request.Path}{request.QueryString.Value}";
        var headers = new StringBuilder();
        foreach (var header in request.Headers)
        {
            var headerValue = IsSensitiveHeader(header.Key) ? "***" : header.Value.ToString();
            headers.Append(CultureInfo.InvariantCulture, $"{header.Key}: {headerValue}\n");
        }

        // An empty body stays "no-body". Multipart requests, or bodies over 102400 bytes, are
        // reported as "file" instead of their text.
        var body = "no-body";
        if (request.Body.Length > 1024 * 100 ||
            (request.ContentType != null && request.ContentType.Contains("multipart")))
        {
            body = "file";
        }
        else if (request.Body.Length > 0)
        {
            // leaveOpen is true so that disposing the reader does not close the request body that
            // later code still uses.
            using var reader = new StreamReader(request.Body, Encoding.UTF8, false, 2222, true);
            request.Body.Position = 0;
            var contentTask = reader.ReadToEndAsync();
            // The text is used only if the read finished synchronously; otherwise the body stays
            // "no-body".
            if (contentTask.IsCompletedSuccessfully)
            {
                body = contentTask.Result;
            }

            // This rewinds again so that anything reading the body after this starts at the
            // beginning.
            request.Body.Position = 0;
        }

        return $"{request.Protocol} {request.Method} {url}\n\n{headers}\n{body}";
    }

    /// <summary>
    /// The header name is compared case-insensitively. A matching header keeps its name in the
    /// dump, but its value becomes "***".
    /// </summary>
    private static bool IsSensitiveHeader(string name)
    {
        return string.Equals(name, "Authorization", StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, "Proxy-Authorization", StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, "Cookie", StringComparison.OrdinalIgnoreCase);
    }
}
