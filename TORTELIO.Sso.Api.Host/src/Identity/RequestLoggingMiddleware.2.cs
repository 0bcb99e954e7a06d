/*
 * Logs one Information entry per HTTP request after the rest of the pipeline has run. The entry
 * holds the method, path, response status and a text dump of the request. Invoke turns on request
 * buffering before calling the next delegate, so GetDetails can rewind and read the body
 * afterwards. Logging sits in a finally block, so it also runs when a later component throws, and
 * a failure while building the dump is logged as an error.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using TORTELIO.Storage.Server.Common.Extensions;

namespace TORTELIO.Sso.Api.Host.Identity
{
    class RequestLoggingMiddleware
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
            // Must run before _next so the body stream can be read a second time after downstream
            // handlers have consumed it; GetDetails depends on this when it resets Position to 0.
            context.Request.EnableBuffering();

            try
            {
                await _next(context).ConfigureAwait(false);
            }
            finally
            {
                try
                {
                    // Skips building the dump (headers, cookies, body read) when Information
                    // logging is off.
                    if (_logger.IsEnabled(LogLevel.Information))
                    {
                        var details = GetDetails(context.Request);
                        if (details.Length > 5000)
                        {
                            if (_logger.IsEnabled(LogLevel.Information))
                                _logger.LogInformation(
                                    "Request {RequestMethod} {PathValue} => {ResponseStatusCode}, Request:{Content}",
                                    context.Request?.Method, context.Request?.Path.Value, context.Response?.StatusCode,
                                    details);
                        }
                        else
                        {
                            if (_logger.IsEnabled(LogLevel.Information))
                                _logger.LogInformation(
                                    "Request {RequestMethod} {PathValue} => {ResponseStatusCode}, Request:{Content}",
                                    context.Request?.Method, context.Request?.Path.Value, context.Response?.StatusCode,
                                    details);
                        }
                    }
                }
                catch (Exception exception)
                {
                    // Exceptions from GetDetails or the log call are caught here so they do not
                    // escape the finally block; an exception thrown by _next still propagates
                    // afterwards.
                    _logger.LogError(exception,
                        "Request:{RequestMethod} {PathValue};Message:{EMessage};StackTrace:{EStackTrace}",
                        context.Request?.Method, context.Request?.Path.Value, exception.Message,
                        exception.StackTrace);
                }
            }
        }

        /// <summary>
        /// Builds "protocol method url", a blank line, one header per line, a blank line, then the
        /// body. The path is passed through ToLowerInvariantLocal before it is compared with the
        /// lower-case login and register literals, and those two paths return only "Secure" with no
        /// headers or body.
        /// </summary>
        public static string GetDetails(HttpRequest request)
        {
            var path = request?.Path.Value?.ToLowerInvariantLocal();
            switch (path)
            {
                case "/api/v2/auth/login":
                case "/api/v2/auth/register":
                    return "Secure";
            }

            var url = $"{request.Scheme}://{request.Host}{request.Path}{request.QueryString.Value}";

            var headers = new StringBuilder();
            // Authorization and Cookie header values are written as ***; every other header is
            // written with its value.
            foreach (var (key, value) in request.Headers) headers.Append(IsSecretHeader(key) ? $"{key}: ***\n" : $"{key}: {value}\n");

            var cookie = new StringBuilder();
            foreach (var (key, value) in request.Cookies) cookie.Append($"{key}: {value}\n");

            var body = "no-body";
            // Bodies over 100 * 1024 = 102400 bytes, or with any content type containing
            // "multipart", are shown as "file"; an empty body stays "no-body". Reading Length
            // works because Invoke enabled buffering.
            if (request.Body.Length > 100 * 1024 || (request.ContentType?.Contains("multipart") ?? false))
            {
                body = "file";
            }
            else if (request.Body.Length > 0)
            {
                // The last argument leaves the request stream open when the reader is disposed, so
                // later code can still use it; BOM detection is off and the buffer size is 2222.
                using var reader = new StreamReader(request.Body, Encoding.UTF8, false, 2222, true);

                // Rewinds because downstream handlers may have left the stream at its end.
                request.Body.Position = 0;

                var task = reader.ReadToEndAsync();
                // The read result is used only when the task has already completed; otherwise body
                // stays "no-body" and nothing waits on the task.
                if (task.IsCompletedSuccessfully)
                    body = task.Result;
                // Rewinds again so the stream is left at its start.
                request.Body.Position = 0;
            }

            var text =
                $"{request.Protocol} {request.Method} {url}\n\n{headers}\n{body}";
            return text;
        }

        /// <summary>
        /// Header names are matched ignoring case, so "authorization" is masked as well.
        /// </summary>
        private static bool IsSecretHeader(string key)
        {
            return string.Equals(key, "Authorization", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(key, "Cookie", StringComparison.OrdinalIgnoreCase);
        }
    }
}
