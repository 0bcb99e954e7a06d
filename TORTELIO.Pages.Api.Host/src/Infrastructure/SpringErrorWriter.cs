/*
 * Writes a JSON error body with timestamp, status, reason phrase and full request path, unless the
 * response has already begun.
 */
using System.Globalization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TORTELIO.Pages.Api.Host.Infrastructure
{
	public static class SpringErrorWriter
	{
		public static Task WriteAsync(HttpContext context, int status)
		{
			if (context == null) throw new System.ArgumentNullException(nameof(context));

			// Once the response has started, the status and headers can no longer change, so
			// nothing is written.
			if (context.Response.HasStarted)
				return Task.CompletedTask;

			context.Response.StatusCode = status;
			context.Response.ContentType = "application/json";
			var body = new JObject
			{
				["timestamp"] = System.DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'+00:00'", CultureInfo.InvariantCulture),
				["status"] = status,
				["error"] = ReasonPhrases.GetReasonPhrase(status),
				["path"] = context.Request.PathBase.Value + context.Request.Path.Value
			};
			return context.Response.WriteAsync(body.ToString(Formatting.None));
		}
	}
}
