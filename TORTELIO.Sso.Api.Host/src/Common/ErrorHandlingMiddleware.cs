/*
 * Catches any exception thrown further down the pipeline, logs it, and turns it into a JSON error
 * response. Invoke wraps the next delegate, and HandleExceptionAsync picks the status code from
 * the exception type and writes the body.
 */
using System.Security.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using TORTELIO.Storage.Server.Common.Exceptions;

namespace TORTELIO.Sso.Api.Host.Common
{
    internal class ErrorHandlingMiddleware
    {
        readonly RequestDelegate next;
        private readonly ILogger _logger;

        public ErrorHandlingMiddleware(RequestDelegate next, ILoggerFactory loggerFactory)
        {
            this.next = next;
            _logger = loggerFactory.CreateLogger<ErrorHandlingMiddleware>();
        }

        public async Task Invoke(HttpContext context)
        {
            try
            {
                await next(context).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "{ExMessage}", e.Message);
                await HandleExceptionAsync(context, e).ConfigureAwait(false);
            }
        }

        private static Task HandleExceptionAsync(HttpContext context, Exception ex)
        {
            var code = System.Net.HttpStatusCode.InternalServerError;

            // Unauthorized is only a starting value; the checks below overwrite it when the
            // exception is also an AccessDeniedException or an ApiException.
            if (ex is AuthenticationException authEx)
                code = System.Net.HttpStatusCode.Unauthorized;

            if (ex is AccessDeniedException ad)
            {
                code = System.Net.HttpStatusCode.NotAcceptable;
            }
            else if (ex is ApiException ae)
            {
                // The exception's numeric code is used directly as the HTTP status, so a Code of
                // 404 yields a 404 response.
                code = (System.Net.HttpStatusCode)ae.Code;
            }

            // The body looks like {"Error":"Error","Status":500,"Message":"..."}, where Status
            // repeats the response code.
            var result = JsonConvert.SerializeObject(new { Error = "Error", Status = (int)code, ex.Message});

            context.Response.ContentType = "application/json";
            context.Response.StatusCode = (int)code;
            return context.Response.WriteAsync(result, context.RequestAborted);
        }
    }
}
