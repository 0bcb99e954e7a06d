/*
 * Sets protective response headers on every response, including strict transport security on HTTPS
 * requests only.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace TORTELIO.Pages.Api.Host.Infrastructure
{
	/// <summary>
	/// Добавляет к каждому ответу заголовки защиты:
	/// nosniff, XSS-protection, DENY, referrer policy, permissions policy, CSP и
	/// строгий HSTS для HTTPS-запросов.
	/// </summary>
	public sealed class SecurityHeadersMiddleware
	{
		readonly RequestDelegate _next;

		public SecurityHeadersMiddleware(RequestDelegate next) => _next = next;

		public Task InvokeAsync(HttpContext context)
		{
			if (context == null) throw new System.ArgumentNullException(nameof(context));
			// The headers are set in an OnStarting callback because it runs just before the first
			// bytes are sent, even when later middleware or the action writes the response.
			// Setting them after _next returns would fail once the response has started.
			context.Response.OnStarting(() =>
			{
				var h = context.Response.Headers;
				h["X-Content-Type-Options"] = "nosniff";
				h["X-XSS-Protection"] = "1; mode=block";
				h["X-Frame-Options"] = "DENY";
				h["Referrer-Policy"] = "strict-origin-when-cross-origin";
				h["Permissions-Policy"] = "camera=(), microphone=(), geolocation=(), payment=(), usb=()";
				h["Content-Security-Policy"] = "default-src 'self'; base-uri 'self'; frame-ancestors 'none'; object-src 'none'";
				if (context.Request.IsHttps)
					h["Strict-Transport-Security"] = "max-age=31536000 ; includeSubDomains";
				return Task.CompletedTask;
			});
			return _next(context);
		}
	}
}
