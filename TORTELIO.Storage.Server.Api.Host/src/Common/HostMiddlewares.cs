using System.Diagnostics;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace TORTELIO.Storage.Server.Api.Host.Common
{
	/// <summary>
	/// Logs each request's method, path, status and time taken.
	/// </summary>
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
			var watch = Stopwatch.StartNew();
			try
			{
				await _next(context);
			}
			finally
			{
				_logger.LogInformation("Request {Method} {Path} => {StatusCode} in {Elapsed} ms", context.Request.Method,
					context.Request.Path.Value, context.Response.StatusCode, watch.ElapsedMilliseconds);
			}
		}
	}

	// Middlewares Startup places in the pipeline for which the code base holds no rule, source
	// list, federation peer or policy: each hands the request on unchanged.

	public class RequestSourceMiddleware
	{
		private readonly RequestDelegate _next;

		public RequestSourceMiddleware(RequestDelegate next) => _next = next;

		public Task Invoke(HttpContext context) => _next(context);
	}

	public class FederationProxyMiddleware
	{
		private readonly RequestDelegate _next;

		public FederationProxyMiddleware(RequestDelegate next) => _next = next;

		public Task Invoke(HttpContext context) => _next(context);
	}

	public class ProhibitingPolicyVisibilityMiddleware
	{
		private readonly RequestDelegate _next;

		public ProhibitingPolicyVisibilityMiddleware(RequestDelegate next) => _next = next;

		public Task Invoke(HttpContext context) => _next(context);
	}
}
