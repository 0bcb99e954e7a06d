using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using TORTELIO.Pages.Service.Options;

namespace TORTELIO.Pages.Api.Host.Infrastructure
{
	/// <summary>
	/// Cookie собственных токенов Страниц (access/refresh) прежних версий: сессию теперь ведёт портал.
	/// </summary>
	public sealed class AuthCookies
	{
		static readonly string[] LegacyTokens = { "access_token", "refresh_token" };
		readonly PagesAppOptions _options;

		public AuthCookies (IOptions<PagesAppOptions> options) => _options = options.Value;

		/// <summary>Expires the legacy token cookies on the configured cookie domain.</summary>
		public void ClearLegacyTokens (HttpResponse response)
		{
			foreach (var name in LegacyTokens)
				response.Cookies.Delete (name, new CookieOptions { Path = "/", Domain = _options.Domain, HttpOnly = _options.AuthCookieHttpOnly });
		}
	}
}
