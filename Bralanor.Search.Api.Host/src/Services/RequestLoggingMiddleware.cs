/*
 * ASP.NET Core middleware that lets the rest of the pipeline handle a request first and then logs
 * its method, path and response status at Information level.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace Bralanor.Search.Api.Host.Services
{
    public class RequestLoggingMiddleware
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
            try
            {
                await _next.Invoke(context);
            }
            finally
            {
                // This sits in finally, so the line is written even when a later component throws,
                // and the status is whatever the response held at that moment.
                if (_logger != null && _logger.IsEnabled(LogLevel.Information))
                {
                    var request = context?.Request;
                    // This produces a line such as "Request GET /search => 200", and the
                    // null-conditional operators keep a missing request or response from throwing
                    // inside finally.
                    _logger.LogInformation($"Request {request?.Method} {request?.Path} => {context?.Response?.StatusCode}");
                }
            }
        }
    }
}
