/*
 * Catches any exception thrown further down the request pipeline, logs it, and replaces the
 * response with a JSON error body whose HTTP status is chosen from the exception type.
 */
using System;
using System.Net;
using System.Security.Authentication;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using TORTELIO.Dialogs.Service.Models;
using TORTELIO.Storage.Server.Common.Exceptions;

namespace TORTELIO.Storage.Server.Api.Host.Common
{
	public class ErrorHandlingMiddleware
	{
		private readonly RequestDelegate next;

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
				await next(context);
			}
			catch (Exception ex)
			{
				await HandleExceptionAsync(context, ex);
			}
		}

		private Task HandleExceptionAsync(HttpContext context, Exception ex)
		{
			_logger.LogError(ex, ex.Message);
			var code = HttpStatusCode.InternalServerError; // 500 if unexpected
			int? errorCode = 0;
			// Checks run in this order and the first matching type wins: AuthenticationException
			// gives 401, AccessDeniedException gives 406, ApiException gives its own Code and
			// ErrorCodes, and DialogsException gives its StatusCode. ErrorCode stays 0 except for
			// ApiException.
			if (ex is AuthenticationException)
				code = HttpStatusCode.Unauthorized;
			else if (ex is AccessDeniedException)
				code = HttpStatusCode.NotAcceptable;
			else if (ex is ApiException apiEx)
			{
				code = (HttpStatusCode)apiEx.Code;
				errorCode = apiEx.ErrorCodes;
			}
			else if (ex is DialogsException dialogsEx)
				code = (HttpStatusCode)dialogsEx.StatusCode;

			// Code is the HttpStatusCode enum, which Json.NET writes as its number by default,
			// e.g. 401.
			var result = JsonConvert.SerializeObject(new {
				Error = "Error",
				Code = code,
				ErrorCode = errorCode,
				Description = ex.Message
			});
			context.Response.ContentType = "application/json";
			context.Response.StatusCode = (int)code;
			return context.Response.WriteAsync(result);
		}
	}
}
