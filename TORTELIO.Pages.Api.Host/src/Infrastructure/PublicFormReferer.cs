using System;

namespace TORTELIO.Pages.Api.Host.Infrastructure
{
	/// <summary>
	/// Токен публичной формы из Referer страницы заполнения — ссылки вида ".../f/{token}?x=1", которую выдаёт FormService.GetPublicLinkAsync.
	/// </summary>
	public static class PublicFormReferer
	{
		const string Segment = "/f/";

		/// <summary>Null when the referer is not a public form page.</summary>
		public static string ExtractToken (string referer)
		{
			if (string.IsNullOrWhiteSpace (referer)) return null;
			var at = referer.IndexOf (Segment, StringComparison.Ordinal);
			if (at < 0) return null;
			var rest = referer[(at + Segment.Length)..];
			var end = rest.IndexOfAny (new[] { '/', '?', '#' });
			var token = end < 0 ? rest : rest[..end];
			return token.Length == 0 ? null : Uri.UnescapeDataString (token);
		}
	}
}
