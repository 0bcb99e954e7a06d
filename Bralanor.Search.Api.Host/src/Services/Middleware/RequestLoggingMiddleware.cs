/*
 * ASP.NET Core middleware that passes each request down the pipeline and afterwards logs its
 * method, path and final status code at Information level, leaving out paths under
 * /api/v1/cluster/internal.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Bralanor.Search.Api.Host.Services.Middleware
{
    using System.Threading.Tasks;

    public class RequestLoggingMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly ILogger _logger;

        public RequestLoggingMiddleware(RequestDelegate next, ILoggerFactory loggerFactory)
        {
            _next = next;
            _logger = loggerFactory.CreateLogger<RequestLoggingMiddleware>();
        }

        /// <summary>
        /// Logging sits in finally so requests whose downstream handling throws are still logged,
        /// using whatever status code the response holds at that point.
        /// </summary>
        public async Task Invoke(HttpContext context)
        {
            try
            {
                await _next(context);
            }
            finally
            {
                // internal cluster requests are very frequent and are not logged
                var shouldLog = !(context?.Request.Path.StartsWithSegments("/api/v1/cluster/internal") ?? false);
                // The IsEnabled check skips building the interpolated message when Information
                // logging is off.
                if (shouldLog && _logger != null && _logger.IsEnabled(LogLevel.Information))
                    _logger.LogInformation($"Request {context?.Request?.Method} {context?.Request?.Path} => {context?.Response?.StatusCode}");
            }
        }
    }
}
