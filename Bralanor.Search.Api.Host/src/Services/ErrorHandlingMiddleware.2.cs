/*
 * ASP.NET Core middleware that wraps the rest of the request pipeline. It logs any exception that
 * escapes the pipeline, together with that exception's message, and turns it into an HTTP 500
 * response with JSON content type.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;

namespace Bralanor.Search.Api.Host.Services
{
    public class ErrorHandlingMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly ILogger _logger;

        public ErrorHandlingMiddleware(RequestDelegate next, ILoggerFactory loggerFactory)
        {
            _next = next;
            _logger = loggerFactory.CreateLogger<ErrorHandlingMiddleware>();
        }

        public async Task Invoke(HttpContext context)
        {
            try
            {
                // Because the next delegate is awaited, exceptions thrown anywhere later in the
                // pipeline are caught here.
                await _next(context);
            }
            catch (Exception ex)
            {
                _logger?.LogError(
                    ex,
                    ex.Message);
                if (context is not null)
                {
                    await HandleExceptionAsync(context, ex);
                }
            }
        }

        private static Task HandleExceptionAsync(HttpContext context, Exception ex)
        {
            context.Response.ContentType = "application/json";
            context.Response.StatusCode = 500;
            // The body is empty, so clients get only the status code and content type; exception
            // details stay in the log.
            return context.Response.WriteAsync(string.Empty);
        }
    }
}
