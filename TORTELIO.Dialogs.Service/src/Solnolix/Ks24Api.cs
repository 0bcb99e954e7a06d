/*
 * HTTP wrapper over the storage server, which Ks24Calendar, Ks24Client and Ks24Documents each
 * construct for themselves. SendAsync builds the address from the configured base URL, attaches
 * the configured token and parses a successful answer into a detached JsonElement. The static
 * helpers read those elements tolerantly. Property names match case-insensitively, several
 * alternative names can be tried, and missing values come back as default, null or 0 instead of
 * throwing.
 */
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Options;
using TORTELIO.Dialogs.Service.Configuration;
using TORTELIO.Dialogs.Service.Models;
using TORTELIO.Dialogs.Service.Options;
using TORTELIO.Dialogs.Service.Services;

namespace TORTELIO.Dialogs.Service.Solnolix;

/// <summary>
/// REST calls to the storage server (Dialogs:Ks24:Url) with the access token Dialogs:Ks24:Token.
/// An error answer becomes DialogsKs24Exception; a broken connection stays HttpRequestException.
/// </summary>
public sealed class Ks24Api
{
	public const string HttpClientName = "dialogs-ks24";

	readonly IHttpClientFactory _httpClients;
	readonly Ks24Options _options;

	public Ks24Api (IHttpClientFactory httpClients, IOptions<DialogsOptions> options)
	{
		_httpClients = httpClients ?? throw new ArgumentNullException (nameof (httpClients));
		// Absent options fall back to a fresh Ks24Options, so construction never fails on missing
		// configuration. An empty Url is rejected only when SendAsync runs.
		_options = options?.Value?.Ks24 ?? new Ks24Options ();
	}

	public long FolderId => _options.FolderId;

	public Task<JsonElement> SendAsync (HttpMethod method, string path, object body, CancellationToken cancellationToken)
	{
		// A null body sends no content. Any other object is serialised to JSON with default
		// System.Text.Json settings.
		return SendAsync (method, path, body == null ? null : new StringContent (JsonSerializer.Serialize (body), Encoding.UTF8, "application/json"), cancellationToken);
	}

	public async Task<JsonElement> SendAsync (HttpMethod method, string path, HttpContent content, CancellationToken cancellationToken)
	{
		if (string.IsNullOrWhiteSpace (_options.Url))
			throw new DialogsKs24Exception ("Хранилище не настроено (Dialogs:Ks24:Url)");

		// A trailing slash is forced on the base so that the relative path is appended. With a
		// base ending in /x, api/v1/files resolves to /x/api/v1/files; without the slash, x would
		// be replaced.
		using var request = new HttpRequestMessage (method, new Uri (new Uri (_options.Url.Trim ().TrimEnd ('/') + "/"), path)) { Content = content };
		// The token is sent verbatim as the Authorization value, with no scheme prefix added.
		// TryAddWithoutValidation skips header format checks.
		if (!string.IsNullOrWhiteSpace (_options.Token))
			request.Headers.TryAddWithoutValidation ("Authorization", _options.Token.Trim ());
		using var response = await _httpClients.CreateClient (HttpClientName).SendAsync (request, cancellationToken).ConfigureAwait (false);
		var text = await response.Content.ReadAsStringAsync (cancellationToken).ConfigureAwait (false);
		if (!response.IsSuccessStatusCode)
			throw new DialogsKs24Exception (string.Format (CultureInfo.InvariantCulture, "Хранилище ответило {0} на {1}: {2}", (int) response.StatusCode, path, MessageAssembler.Preview (text, 200)));
		try {
			// An empty or whitespace body returns default, whose ValueKind is Undefined. Clone
			// gives a root element that stays usable independently of the parsed document.
			return string.IsNullOrWhiteSpace (text) ? default : JsonDocument.Parse (text).RootElement.Clone ();
		} catch (JsonException ex) {
			throw new DialogsKs24Exception ("Хранилище вернуло не JSON на " + path, ex);
		}
	}

	/// <summary>The elements of an array answer, or of its Items/Users/Result array.</summary>
	public static IEnumerable<JsonElement> Items (JsonElement body)
	{
		if (body.ValueKind == JsonValueKind.Object)
			body = new [] { "Items", "Users", "Result", "Data" }.Select (name => Get (body, name)).FirstOrDefault (e => e.ValueKind == JsonValueKind.Array);
		return body.ValueKind == JsonValueKind.Array ? body.EnumerateArray ().ToList () : Enumerable.Empty<JsonElement> ();
	}

	public static string Text (JsonElement item, params string [] names)
	{
		foreach (var name in names) {
			var value = Get (item, name);
			// Blank strings are skipped so the next name is tried. A number is returned as its raw
			// JSON text, so 42 becomes "42".
			if (value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace (value.GetString ()))
				return value.GetString ();
			if (value.ValueKind == JsonValueKind.Number)
				return value.GetRawText ();
		}
		return null;
	}

	public static long Long (JsonElement item, params string [] names)
	{
		// A bare number element is read directly and the names are ignored. GetInt64 throws when
		// that number is fractional or out of range.
		if (item.ValueKind == JsonValueKind.Number)
			return item.GetInt64 ();
		// A missing, non-numeric or fractional value gives 0. Both "17" and 17 give 17, but the
		// raw text 1.5 fails the integer parse.
		return long.TryParse (Text (item, names), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : 0;
	}

	public static JsonElement Get (JsonElement item, string name)
	{
		// Non-objects, including the default Undefined element, return default, so lookups can be
		// chained on missing data without throwing.
		if (item.ValueKind != JsonValueKind.Object)
			return default;
		foreach (var property in item.EnumerateObject ())
			if (string.Equals (property.Name, name, StringComparison.OrdinalIgnoreCase))
				return property.Value;
		return default;
	}
}
