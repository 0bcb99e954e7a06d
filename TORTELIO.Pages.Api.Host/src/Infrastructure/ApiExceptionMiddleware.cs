/*
 * Sits around the rest of the request pipeline and turns what it throws into error responses. It
 * picks between the exception's own status and code, an UnexpectedApiErrorAttribute left in
 * HttpContext.Items, and SpringErrorWriter. Nothing is rewritten once the response has started,
 * because status and headers have already gone out; such exceptions, and every
 * OperationCanceledException, propagate unchanged.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using TORTELIO.Pages.Service.Exceptions;

namespace TORTELIO.Pages.Api.Host.Infrastructure
{
	/// <summary>
	/// Превращает исключения в ответы: <see cref="PagesApiException"/> — своим статусом и кодом;
	/// прочие — 500 с текстом <see cref="UnexpectedApiErrorAttribute"/> действия, а без него —
	/// в формате ошибки Spring.
	/// </summary>
	public sealed class ApiExceptionMiddleware
	{
		readonly RequestDelegate _next;
		readonly ILogger<ApiExceptionMiddleware> _logger;

		public ApiExceptionMiddleware (RequestDelegate next, ILogger<ApiExceptionMiddleware> logger)
		{
			_next = next;
			_logger = logger;
		}

		public async Task InvokeAsync (HttpContext context)
		{
			try {
				await _next (context).ConfigureAwait (false);
			}
			catch (PagesApiException ex) when (!context.Response.HasStarted) {
				await WriteAsync (context, ex.Status, new ApiErrorResponse (ex.Message, ex.Code)).ConfigureAwait (false);
			}
			catch (Exception ex) when (ex is not OperationCanceledException && !context.Response.HasStarted) {
				_logger.LogError (ex, "Необработанная ошибка запроса {Path}", context.Request.Path.Value);
				// The attribute is found only if something earlier in this request stored it under
				// ItemKey; otherwise the fallback writer produces the 500 body.
				if (context.Items[UnexpectedApiErrorAttribute.ItemKey] is UnexpectedApiErrorAttribute error)
					await WriteAsync (context, StatusCodes.Status500InternalServerError, new ApiErrorResponse (error.Message, error.Code)).ConfigureAwait (false);
				else
					await SpringErrorWriter.WriteAsync (context, StatusCodes.Status500InternalServerError).ConfigureAwait (false);
			}
		}

		/// <summary>
		/// Status and content type are set before the body is written, since neither can change
		/// after the first byte.
		/// </summary>
		static Task WriteAsync (HttpContext context, int status, ApiErrorResponse body)
		{
			context.Response.StatusCode = status;
			context.Response.ContentType = "application/json";
			return context.Response.WriteAsync (JsonConvert.SerializeObject (body));
		}
	}
}
