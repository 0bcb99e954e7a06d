/*
 * Fetches a web page and turns its og meta tags, or its title, into a LinkPreviewDto. GetAsync
 * validates the address and checks the scheme of every redirect hop. It passes only a 200
 * text/html answer on to ReadAsync for the capped body and to Parse for the tags. Any other
 * outcome yields null rather than an exception. Network errors and cancellation from the HTTP
 * client still propagate.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using TORTELIO.Dialogs.Service.Models;

namespace TORTELIO.Dialogs.Service.Services;

/// <summary>
/// Reads the og-tags (or the title) of an http(s) page. Redirects are followed here, at most
/// MaxRedirects of them, and only the first MaxBytes of the page are read.
/// </summary>
public sealed class LinkPreviewService : ILinkPreviewService
{
    public const string HttpClientName = "dialogs-link-preview";
    const int MaxRedirects = 3;
    const int MaxBytes = 512 * 1024;
    const int MaxTextLength = 300;

    /// <summary>
    /// All three patterns have a one-second match timeout. A match that runs longer throws
    /// RegexMatchTimeoutException instead of hanging.
    /// </summary>
    static readonly Regex MetaTag = new (@"<meta\s[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Compiled, TimeSpan.FromSeconds (1));
    static readonly Regex Attribute = new (@"([a-z:_-]+)\s*=\s*(?:""([^""]*)""|'([^']*)')", RegexOptions.IgnoreCase | RegexOptions.Compiled, TimeSpan.FromSeconds (1));
    static readonly Regex TitleTag = new (@"<title[^>]*>([^<]*)</title>", RegexOptions.IgnoreCase | RegexOptions.Compiled, TimeSpan.FromSeconds (1));

    readonly IHttpClientFactory _httpClients;

    public LinkPreviewService (IHttpClientFactory httpClients)
    {
        _httpClients = httpClients ?? throw new ArgumentNullException (nameof (httpClients));
    }

    public async Task<LinkPreviewDto?> GetAsync (string url, CancellationToken cancellationToken)
    {
        // Null, blank, relative or non-http(s) input returns null before any request is made.
        // Surrounding whitespace is trimmed first.
        if (!Uri.TryCreate (url?.Trim (), UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            return null;

        var client = _httpClients.CreateClient (HttpClientName);
        // The counter runs from 0 through MaxRedirects, so at most four requests are made: the
        // original plus three redirects. A fourth redirect falls out of the loop and returns null.
        for (var i = 0; i <= MaxRedirects; i++) {
            using var response = await client.GetAsync (uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait (false);
            // A 3xx answer without a Location header is not followed. It falls through to the
            // status check below and yields null.
            if ((int) response.StatusCode is >= 300 and < 400 && response.Headers.Location is { } location) {
                // Location may be relative; it is resolved against the current address, so /next
                // stays on the current host.
                uri = new Uri (uri, location);
                if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                    return null;
                continue;
            }

            if (response.StatusCode != HttpStatusCode.OK || response.Content.Headers.ContentType?.MediaType != "text/html")
                return null;
            // ResponseHeadersRead lets the body stream, so ReadAsync can stop at MaxBytes without
            // downloading the rest of the page.
            return Parse (uri, await ReadAsync (response, cancellationToken).ConfigureAwait (false));
        }

        return null;
    }

    static async Task<string> ReadAsync (HttpResponseMessage response, CancellationToken cancellationToken)
    {
        await using var stream = await response.Content.ReadAsStreamAsync (cancellationToken).ConfigureAwait (false);
        var buffer = new byte[MaxBytes];
        var read = 0;
        int count;
        // The loop is needed because one stream read may return fewer bytes than asked. It stops
        // at end of stream or once 524,288 bytes are buffered.
        while (read < buffer.Length && (count = await stream.ReadAsync (buffer.AsMemory (read), cancellationToken).ConfigureAwait (false)) > 0)
            read += count;
        // The body is always decoded as UTF-8, whatever charset the page declares. A multibyte
        // character cut at the byte limit becomes a replacement character.
        return Encoding.UTF8.GetString (buffer, 0, read);
    }

    static LinkPreviewDto? Parse (Uri uri, string html)
    {
        var tags = new Dictionary<string, string> (StringComparer.OrdinalIgnoreCase);
        foreach (Match meta in MetaTag.Matches (html)) {
            var attributes = Attribute.Matches (meta.Value).ToDictionary (a => a.Groups [1].Value.ToLowerInvariant (), a => a.Groups [2].Success ? a.Groups [2].Value : a.Groups [3].Value);
            var key = attributes.GetValueOrDefault ("property") ?? attributes.GetValueOrDefault ("name");
            // TryAdd keeps the first tag for each key, and keys are compared case-insensitively.
            // When a tag carries both property and name, property wins.
            if (key != null && attributes.TryGetValue ("content", out var content))
                tags.TryAdd (key, WebUtility.HtmlDecode (content).Trim ());
        }

        var title = tags.GetValueOrDefault ("og:title");
        if (string.IsNullOrEmpty (title) && TitleTag.Match (html) is { Success: true } match)
            title = WebUtility.HtmlDecode (match.Groups [1].Value).Trim ();
        if (string.IsNullOrEmpty (title))
            return null;

        var image = tags.GetValueOrDefault ("og:image");
        return new LinkPreviewDto {
            Url = uri.ToString (),
            SiteName = tags.GetValueOrDefault ("og:site_name") ?? uri.Host,
            Title = MessageAssembler.Preview (title, MaxTextLength),
            Description = MessageAssembler.Preview (tags.GetValueOrDefault ("og:description") ?? tags.GetValueOrDefault ("description"), MaxTextLength),
            ImageUrl = Uri.TryCreate (uri, image, out var imageUri) && !string.IsNullOrEmpty (image) ? imageUri.ToString () : null
        };
    }
}
