using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace TORTELIO.Pages.Api.Host.Infrastructure
{
	/// <summary>
	/// Присваивает каждому запросу идентификатор корреляции и помещает его в scope журналов.
	/// Берёт входящий заголовок X-Request-Id (обрезанный), иначе генерирует короткий идентификатор.
	/// Отдаётся обратно в ответ, чтобы можно было связать логи запроса и клиента.
	/// </summary>
	public sealed class RequestCorrelationMiddleware
	{
		public const string HeaderName = "X-Request-Id";
		const int MaxLength = 64;

		readonly RequestDelegate _next;
		readonly ILogger<RequestCorrelationMiddleware> _logger;

		public RequestCorrelationMiddleware(RequestDelegate next, ILogger<RequestCorrelationMiddleware> logger)
		{
			_next = next;
			_logger = logger;
		}

		public async System.Threading.Tasks.Task InvokeAsync(HttpContext context)
		{
			if (context == null) throw new System.ArgumentNullException(nameof(context));
			// A missing header gives an empty string, which is then replaced by a generated id
			// below.
			var rid = context.Request.Headers[HeaderName].ToString().Trim();
			// Caps the id that is echoed and logged at 64 characters, however long the client's
			// header is.
			if (rid.Length > MaxLength) rid = rid.Substring(0, MaxLength);
			// Generated ids are the first 8 hex characters of a new GUID, e.g. "3f2a9c1e".
			if (rid.Length == 0) rid = System.Guid.NewGuid().ToString("D").Substring(0, 8);

			// Stored in Items so later code in the same request can read the id without parsing
			// headers again.
			context.Items[HeaderName] = rid;
			context.Response.Headers[HeaderName] = rid;

			// The scope stays open across the rest of the pipeline, so every log entry in it
			// carries reqId.
			using (_logger.BeginScope(new System.Collections.Generic.Dictionary<string, object> { ["reqId"] = rid }))
				await _next(context).ConfigureAwait(false);
		}
	}
}
