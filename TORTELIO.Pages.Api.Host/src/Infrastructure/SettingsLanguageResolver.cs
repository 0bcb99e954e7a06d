/*
 * Picks the response language for a request. A culture passed in by the caller wins. Otherwise the
 * module access service is asked using the raw Cookie header, or the auth token when that header
 * is blank. The answer is normalized, and ru is the fallback.
 */
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using TORTELIO.Pages.Service.Auth;

namespace TORTELIO.Pages.Api.Host.Infrastructure
{
	/// <summary>
	/// Единый порядок определения языка. Если вызывающий код явно прислал культуру,
	/// используем её. Иначе берём культуру по заголовку Cookie, а при его отсутствии — по токену
	/// авторизации; если ничего не найдено — {@code ru}.
	/// </summary>
	public sealed class SettingsLanguageResolver
	{
		const string Default = "ru";
		readonly IModuleAccessService _settings;

		public SettingsLanguageResolver(IModuleAccessService settings) => _settings = settings;

		public async Task<string> ResolveAsync(HttpContext context, CancellationToken cancellationToken = default)
		{
			if (context == null) throw new System.ArgumentNullException(nameof(context));
			string raw = context.Request.Headers.Cookie.ToString();
			// The auth token is consulted only when the Cookie header is empty or whitespace; a
			// non-blank header is used even if the service finds no culture in it, and the answer
			// then falls back to ru.
			string pref = string.IsNullOrWhiteSpace(raw)
				? await _settings.GetCultureByAuthTokenAsync(context.GetAuthToken(), cancellationToken).ConfigureAwait(false)
				: await _settings.GetCultureByCookieHeaderAsync(raw, cancellationToken).ConfigureAwait(false);
			return Normalize(pref);
		}

		/// <summary>
		/// A requested culture is returned as given, without Normalize, so "EN-us" stays "EN-us"
		/// here.
		/// </summary>
		public async Task<string> ResolveAsync(string requested, HttpContext context, CancellationToken cancellationToken = default) =>
			!string.IsNullOrWhiteSpace(requested)
				? requested
				: await ResolveAsync(context, cancellationToken).ConfigureAwait(false);

		/// <summary>
		/// Lowercases the part before the first dash and uppercases everything after it: "EN-us"
		/// becomes "en-US", "zh-hant-tw" becomes "zh-HANT-TW", "DE" becomes "de", and null or blank
		/// becomes ru.
		/// </summary>
		static string Normalize(string? culture)
		{
			string c = culture?.Trim();
			if (string.IsNullOrEmpty(c)) return Default;
			int dash = c.IndexOf('-', System.StringComparison.Ordinal);
			return dash < 0
				? c.ToLower(CultureInfo.InvariantCulture)
				: c.Substring(0, dash).ToLower(CultureInfo.InvariantCulture) + "-" + c.Substring(dash + 1).ToUpper(CultureInfo.InvariantCulture);
		}
	}
}
