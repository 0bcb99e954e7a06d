/*
 * Middleware that wraps every later stage of the request pipeline and turns an exception thrown
 * there into a response. An IndexConvertingException is logged at information level and answered
 * with 503 and a JSON body like {"Error":"message"}. Any other exception is logged as an error
 * with its stack and answered with 500 and an empty body.
 */
using System;
using System.Net.Mime;
using System.Threading.Tasks;
using Bralanor.Search.Core.Exceptions;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Bralanor.Search.Api.Host.Services;

public class ErrorHandlingMiddleware
{
    private readonly RequestDelegate _next;
    private readonly ILogger _logger;

    public ErrorHandlingMiddleware(
        RequestDelegate next, 
        ILoggerFactory loggerFactory)
    {
        this._next = next;
        this._logger = loggerFactory.CreateLogger<ErrorHandlingMiddleware>();
    }

    public async Task Invoke(HttpContext context)
    {
        // The IndexConvertingException catch must stay before the general one, or every exception
        // would be handled as a 500.
        try
        {
            await this._next(context);
        }
        catch (IndexConvertingException e)
        {
            this._logger?.LogInformation(e.Message);
            if (context != null)
            {
                await HandleExceptionAsync(context, e);
            }
        }
        catch (Exception e)
        {
            this._logger?.LogError(e, e.Message);
            if (context != null)
            {
                await HandleExceptionAsync(context, e);
            }
        }
    }

    private static Task HandleExceptionAsync(HttpContext context, Exception ex)
    {
        context.Response.ContentType = MediaTypeNames.Application.Json;
        if (ex is IndexConvertingException)
        {
            context.Response.StatusCode = 
                StatusCodes.Status503ServiceUnavailable;
            return context.Response.WriteAsync(
                JsonConvert.SerializeObject(new { Error = ex.Message }));
        }

        context.Response.StatusCode = 
            StatusCodes.Status500InternalServerError;
        return context.Response.WriteAsync(string.Empty);
    }
}
