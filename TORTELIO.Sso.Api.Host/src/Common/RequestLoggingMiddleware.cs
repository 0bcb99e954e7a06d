/*
 * Logs each request after the rest of the pipeline has run, pairing its method, path and response
 * status with a text dump of the request. GetDetails builds that dump: it skips login and register
 * requests, masks Authorization values and listed cookies, and replaces large or multipart bodies
 * with a marker. Invoke enables buffering first so the body can still be read after the handlers
 * have consumed it.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Common.Extensions;

namespace TORTELIO.Sso.Api.Host.Common;

internal class RequestLoggingMiddleware
{
    private readonly RequestDelegate _next;
    private readonly ILogger _logger;

    public RequestLoggingMiddleware(RequestDelegate next, ILoggerFactory loggerFactory)
    {
        _next = next;
        _logger = loggerFactory.CreateLogger<RequestLoggingMiddleware>();
    }

    public async Task Invoke(HttpContext context) //I can use Task<T> , Task<IActionResult> etc
    {
        // Without buffering, the body stream is forward-only and GetDetails could not rewind it to
        // Position 0 after the handlers have read it.
        context.Request.EnableBuffering();

        try
        {
            await _next(context).ConfigureAwait(false);
        }
        finally
        {
            // Runs in finally, so requests that throw are logged too; the inner catch keeps a
            // logging failure from escaping the middleware.
            try
            {
                if (_logger.IsEnabled(LogLevel.Information))
                {
                    var path = context.Request?.Path.Value;
                    var requestDetails = GetDetails(context.Request);

                    // Dumps longer than 5000 characters are passed through GetSubstringMax(5000)
                    // before logging.
                    if (requestDetails.Length > 5000)
                        _logger.LogInformation("Request {RequestMethod} {PathValue} => {ResponseStatusCode}, Request:{GetSubstringMax}", 
                            context.Request?.Method, path, context.Response?.StatusCode, requestDetails.GetSubstringMax(5000));
                    else
                        _logger.LogInformation("Request {RequestMethod} {PathValue} => {ResponseStatusCode}, Request:{Content}",
                            context.Request?.Method, path, context.Response?.StatusCode, requestDetails);
                }
            }
            catch (Exception ex)
            {
                var path = context.Request?.Path.Value;
                _logger.LogError(ex, "Request:{RequestMethod} {PathValue};Message:{EMessage};StackTrace:{EStackTrace}",
                    context.Request?.Method, path, ex.Message, ex.StackTrace);
            }
        }
    }

    // Cookies whose values are redacted for logging.
    private static readonly HashSet<string> SensitiveCookies = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "AuthToken",
        "asc_auth_key",
        "AuthSchoolToken",
        "access_token",
        "session-cookie"
    };

    public static string GetDetails(HttpRequest request)
    {
        // Lowercased so the login and register checks match regardless of URL casing.
        var path = request.Path.Value?.ToLowerInvariantLocal();

        // Don't do logging on auth path (because of password!)
        if (path == "/api/v2/auth/login" || path == "/api/v2/auth/register")
            return "Secure";

        var url = $"{request.Scheme}://{request.Host}{request.Path}{request.QueryString.Value}";
        var headers = new StringBuilder();
        foreach (var item in request.Headers)
        {
            // StringValues.ToString joins repeated header values with a comma.
            var value = item.Value.ToString();

            // Redact secret-bearing cookie values and Authorization tokens.
            // Cookie *names* are preserved so session-tracking diagnostics stay readable.
            switch (item.Key.ToLowerInvariantLocal())
            {
                case "authorization":
                    value = RedactAuthorization(value);
                    break;
                case "cookie":
                    value = RedactCookieHeader(value);
                    break;
            }

            headers.Append(CultureInfo.InvariantCulture, $"{item.Key}: {value}\n");
        }

        var cookies = new StringBuilder();
        foreach (var item in request.Cookies)
        {
            cookies.Append(CultureInfo.InvariantCulture, $"{item.Key}: {item.Value}\n");
        }

        var body = "no-body";
        // 102400 bytes is 100 KiB; bigger bodies and any multipart request are logged only as the
        // word file.
        if (request.Body.Length > 102400 || (request.ContentType != null && request.ContentType.Contains("multipart")))
        {
            body = $"file";
        }
        else if (request.Body.Length > 0)
        {
            // leaveOpen stops the request body stream from being closed when the reader is
            // disposed.
            using (var reader = new StreamReader(request.Body, Encoding.UTF8, false, 2222, leaveOpen: true))
            {
                request.Body.Position = 0;
                var t = reader.ReadToEndAsync();
                // The text is used only when the read has already completed successfully;
                // otherwise the dump keeps no-body instead of blocking on the task.
                if (t.IsCompletedSuccessfully)
                    body = t.Result;
                // Rewinds again so nothing later sees a stream left at its end.
                request.Body.Position = 0;
            }
        }

        return $"{request.Protocol} {request.Method} {url}\n\n{headers}\n{body}";
    }

    private static string RedactCookieHeader(string cookieHeader)
    {
        if (string.IsNullOrEmpty(cookieHeader))
            return cookieHeader;

        var parts = cookieHeader.Split(';');
        for (var i = 0; i < parts.Length; i++)
        {
            // Parts with no '=' or with an empty name before it are left unchanged.
            var eq = parts[i].IndexOf('=');
            if (eq <= 0)
                continue;

            // Names are trimmed because every part after the first keeps its leading space, so '
            // AuthToken=abc' becomes ' AuthToken=***'; the set lookup ignores case.
            var name = parts[i].Substring(0, eq).Trim();
            if (SensitiveCookies.Contains(name))
                parts[i] = parts[i].Substring(0, eq + 1) + "***";
        }
        return string.Join(";", parts);
    }

    private static string RedactAuthorization(string value)
    {
        if (string.IsNullOrEmpty(value))
            return value;

        var spaceIdx = value.IndexOf(' ');
        // Keeps only the scheme, so 'Bearer abc.def' is logged as 'Bearer ***'.
        var scheme = spaceIdx > 0 ? value.Substring(0, spaceIdx) : value;
        return scheme + " ***";
    }
}
