using System;

namespace TORTELIO.Pages.Api.Host.Infrastructure
{
	/// <summary>
	/// Токен публичной формы из Referer страницы заполнения, например ".../public/form/{token}?x=1".
	/// </summary>
	public static class PublicFormReferer
	{
		const string Segment = "/form/";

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
