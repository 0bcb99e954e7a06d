/*
 * Exports a page, or one of its stored versions, as a PDF. The html string is taken from the
 * content JSON, cleaned with HtmlAgilityPack and wrapped in a full HTML document with fixed styles
 * and a heading. That document is UTF-8 encoded and sent to the conversion service, and the
 * returned bytes come back under a file name built from the title. Both public methods only load
 * their source and pass the title, icon and HTML to RenderAsync. During cleaning, images that
 * point at stored files become data URIs through EmbedAsync, which shares one per-call cache and a
 * byte limit that each EmbedAsync result replaces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using HtmlAgilityPack;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;
using TORTELIO.Pages.Service.Exceptions;
using TORTELIO.Pages.Service.Conversion;
using TORTELIO.Pages.Service.Files;
using TORTELIO.Pages.Service.Options;
using TORTELIO.Pages.Service.Pages;
using TORTELIO.Pages.Service.Pages.Models;

namespace TORTELIO.Pages.Service.Impl.Pages;

/// <summary>
/// Экспорт страницы (или версии) в единый самодостаточный PDF.
/// Из HTML-контента собирается одностраничный HTML с встроенными картинками,
/// а PDF из него делает Document Server.
/// </summary>
public sealed partial class PagePdfExportService : IPagePdfExportService
{
    /// <summary>
    /// Стили, встраиваемые в каждый экспортируемый документ.
    /// </summary>
    private const string Styles =
        "body{font-family:Arial,'Liberation Sans',sans-serif;font-size:11pt;line-height:1.4;color:#1f1f1f;}" +
        "h1.page-title{font-size:24pt;margin:0 0 12pt 0;}" +
        "img{max-width:100%;}" +
        "table{border-collapse:collapse;}td,th{border:1px solid #9e9e9e;padding:4pt;vertical-align:top;}" +
        "blockquote{border-left:3px solid #c4c4c4;margin-left:0;padding-left:8pt;color:#555555;}" +
        "pre,code{font-family:'Courier New',monospace;background:#f3f3f3;}" +
        ".dsd__theme__callout-wrapper{border:1px solid #dddddd;background:#f6f6f6;padding:6pt;}" +
        "ul.dsd__theme__checklist{list-style:none;}";

    /// <summary>
    /// Recognises stored-file links: v1 at the start or after a slash, then files/, files/download/
    /// or attachments/, then the id, an optional slash, and an optional query or fragment running
    /// to the end. For /app/v1/files/download/a1.png?x=1 the id group is a1.png, and matching
    /// ignores case.
    /// </summary>
    private static readonly Regex StoredFileUrl =
        new(@"(?:^|/)v1/(?:files/(?:download/)?|attachments/)(?<id>[A-Za-z0-9._-]+)/?(?:[?#].*)?$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// Covers path separators, characters not allowed in Windows file names, and control characters
    /// 0x00 to 0x1F; FileNameOf turns each run of them into a single space.
    /// </summary>
    private static readonly Regex InvalidFileNameChars = new(@"[\\/:*?""<>|\x00-\x1F]+", RegexOptions.CultureInvariant);

    private readonly IPageService _pages;
    private readonly IPageVersionService _versions;
    private readonly IStoredFileService _files;
    private readonly IDocumentConversionService _converter;
    private readonly IOptions<PagesAppOptions> _options;
    private readonly ILogger<PagePdfExportService> _logger;

    public PagePdfExportService(IPageService pages, IPageVersionService versions,
        IStoredFileService files, IDocumentConversionService converter, IOptions<PagesAppOptions> options,
        ILogger<PagePdfExportService> logger)
    {
        _pages = pages;
        _versions = versions;
        _files = files;
        _converter = converter;
        _options = options;
        _logger = logger;
    }

    public async Task<PageExportFile> ExportPageAsync(Guid pageId, long userId, CancellationToken cancellationToken = default)
    {
        var label = $"страница {pageId}";

        _logger.LogInformation("Экспорт PDF ({Label}): старт, пользователь {UserId}", label, userId);

        var page = await _pages.GetDetailsAsync(pageId, userId, cancellationToken).ConfigureAwait(false);

        return await RenderAsync(label, page.Title, page.Icon, HtmlOf(page.Content), userId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Follows the same path as ExportPageAsync, but the title, icon and content come from the
    /// requested version, so the PDF shows that version and not the current page.
    /// </summary>
    public async Task<PageExportFile> ExportVersionAsync(Guid pageId, Guid versionId, long userId, CancellationToken cancellationToken = default)
    {
        var label = $"страница {pageId}, версия {versionId}";

        _logger.LogInformation("Экспорт PDF ({Label}): старт, пользователь {UserId}", label, userId);

        var version = await _versions.GetAsync(pageId, versionId, userId, cancellationToken).ConfigureAwait(false);

        return await RenderAsync(label, version.Title, version.Icon, HtmlOf(version.Content), userId, cancellationToken).ConfigureAwait(false);
    }

    private async Task<PageExportFile> RenderAsync(string label, string? title, string? icon, string? html, long userId, CancellationToken cancellationToken)
    {
        _logger.LogInformation("Экспорт PDF ({Label}): страница прочитана, заголовок «{Title}», HTML {Length} символов", label, title, html?.Length ?? 0);

        // Only rejected when both are blank; a page with a title and no html still produces a PDF
        // that holds just the heading.
        if (string.IsNullOrWhiteSpace(html) && string.IsNullOrWhiteSpace(title))
            throw new ApiOperationException(400, "No content available to convert to PDF", "ERR_EXPORT_EMPTY");

        var body = await PrepareBodyAsync(label, html ?? string.Empty, userId, cancellationToken).ConfigureAwait(false);
        var document = BuildDocument(title, icon, body);
        var fileName = FileNameOf(title);

        var htmlBytes = Encoding.UTF8.GetBytes(document);
        _logger.LogInformation("Экспорт PDF ({Label}): HTML для Document Server собран, {Bytes} байт", label, htmlBytes.Length);

        // The converter gets the document as html and is asked for pdf; the .html name sent with
        // it uses the same cleaned base name as the result file.
        var pdfBytes = await _converter.ConvertAsync(htmlBytes, "html", "pdf", fileName + ".html", cancellationToken).ConfigureAwait(false);

        _logger.LogInformation("Экспорт PDF ({Label}): готово, файл «{FileName}.pdf», {Bytes} байт", label, fileName, pdfBytes.Length);

        return new PageExportFile
        {
            FileName = fileName + ".pdf",
            ContentType = "application/pdf",
            Content = pdfBytes
        };
    }

    /// <summary>
    /// Returns content.html only when content is a JSON object and that property is a string; an
    /// array, or a missing or non-string html, gives null, which RenderAsync treats as empty.
    /// </summary>
    private static string? HtmlOf(JToken? content)
        => content is JObject obj && obj["html"] is { Type: JTokenType.String } ? obj["html"]!.Value<string>() : null;

    /// <summary>
    /// Разбирает HTML контента и готовит его к печати: убирает скрипты и стили, заменяет эмодзи callout'ов
    /// и отметки чеклистов текстом, медиа — ссылками, а картинки из хранилища встраивает как data URI.
    /// </summary>
    private async Task<string> PrepareBodyAsync(string label, string html, long userId, CancellationToken cancellationToken)
    {
        int embedded = 0, external = 0, dropped = 0;

        var doc = new HtmlDocument { OptionOutputOriginalCase = false };
        doc.LoadHtml(html);
        var root = doc.DocumentNode;

        // Every loop here copies the matching nodes with ToList before changing the tree, because
        // removing or replacing nodes while enumerating Descendants would disturb the enumeration.
        foreach (var node in root.Descendants().Where(n => n.Name == "script" || n.Name == "style" || n.Name == "noscript").ToList())
            node.Remove();

        // эмодзи callout'а хранится в data-emoji в URL-кодированном виде, возможно с префиксом "e="
        foreach (var node in root.Descendants().Where(n => HasClass(n, "callout-image")).ToList())
        {
            // EmojiOf returns text or null; the callout node is replaced by a span either way, and
            // the span is empty when no usable emoji is found.
            var emoji = EmojiOf(node.GetAttributeValue("data-emoji", (string?)null));
            var replacement = doc.CreateElement("span");
            if (!string.IsNullOrEmpty(emoji))
                replacement.AppendChild(doc.CreateTextNode(WebUtility.HtmlEncode(emoji) + " "));

            node.ParentNode.ReplaceChild(replacement, node);
        }

        foreach (var item in root.Descendants("li").ToList())
        {
            // Checked and unchecked list items get a ballot-box character as a text prefix; whole
            // class tokens are compared, so other classes on the item do not matter, and items
            // with neither class stay unchanged.
            var mark = HasClass(item, "dsd__theme__listItemChecked") ? "☑ "
                     : HasClass(item, "dsd__theme__listItemUnchecked") ? "☐ "
                     : null;

            if (mark != null)
                item.PrependChild(doc.CreateTextNode(mark));
        }

        foreach (var node in root.Descendants().Where(n => n.Name == "video" || n.Name == "audio" || n.Name == "iframe" || n.Name == "embed" || n.Name == "object").ToList())
        {
            var src = node.GetAttributeValue("src", (string?)null)
                ?? node.Descendants("source").Select(s => s.GetAttributeValue("src", (string?)null)).FirstOrDefault(s => s != null);

            // Each media element becomes a paragraph whose link href and text are the absolute
            // address, taken from src or else from the first nested source element with a src;
            // without any address the paragraph stays empty.
            var link = doc.CreateElement("p");
            if (!string.IsNullOrWhiteSpace(src))
            {
                var anchor = doc.CreateElement("a");
                anchor.SetAttributeValue("href", AbsoluteUrl(src));
                anchor.AppendChild(doc.CreateTextNode(WebUtility.HtmlEncode("▶ " + AbsoluteUrl(src))));
                link.AppendChild(anchor);
            }

            node.ParentNode.ReplaceChild(link, node);
        }

        // A missing Import section or setting gives 0, and a negative value is clamped to 0;
        // EmbedAsync receives the value and its second result replaces it before the next stored
        // image is handled.
        var maxBytes = Math.Max(0, _options.Value.Import?.MaxExportImagesBytes ?? 0);
        // Keyed by file id with ordinal comparison, so an image repeated on the page is fetched
        // only once; a null result is cached too, and every later copy of that id is dropped
        // without another fetch.
        var cache = new Dictionary<string, string?>(StringComparer.Ordinal);

        foreach (var image in root.Descendants("img").ToList())
        {
            var src = image.GetAttributeValue("src", (string?)null);

            // srcset убирается, чтобы при печати использовался именно src
            image.Attributes.Remove("srcset");

            // srcset has already been removed, so even skipped images print from src alone; data:
            // URIs are already inline, and neither kind is counted in the log.
            if (string.IsNullOrWhiteSpace(src) || src.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                continue;

            var match = StoredFileUrl.Match(src);
            if (!match.Success)
            {
                // Links that are not stored files stay external; AbsoluteUrl prefixes only the
                // root-relative ones with RedirectUrl.
                image.SetAttributeValue("src", AbsoluteUrl(src));
                external++;
                continue;
            }

            if (!cache.TryGetValue(match.Groups["id"].Value, out var dataUri))
            {
                (dataUri, maxBytes) = await EmbedAsync(match.Groups["id"].Value, userId, maxBytes, cancellationToken).ConfigureAwait(false);
                cache[match.Groups["id"].Value] = dataUri;
            }

            if (dataUri != null)
            {
                image.SetAttributeValue("src", dataUri);
                embedded++;
            }
            else
            {
                image.Remove();
                dropped++;
            }
        }

        _logger.LogInformation("Экспорт PDF ({Label}): картинки — встроено {Embedded}, внешних ссылок {External}, пропущено {Dropped}",
            label, embedded, external, dropped);

        return root.OuterHtml;
    }

    private string AbsoluteUrl(string src)
    {
        // Only root-relative paths are rewritten; empty values, protocol-relative paths starting
        // with // and anything not starting with a slash are returned unchanged.
        if (string.IsNullOrWhiteSpace(src) || !src.StartsWith('/') || src.StartsWith("//", StringComparison.Ordinal))
            return src;

        var baseUrl = _options.Value.RedirectUrl;

        // Trailing slashes on the base are trimmed so the join has exactly one slash: base X/ with
        // src /a gives X/a. With no RedirectUrl configured, src is returned as is.
        return string.IsNullOrWhiteSpace(baseUrl) ? src : baseUrl.TrimEnd('/') + src;
    }

    private static string BuildDocument(string? title, string? icon, string body)
    {
        var heading = string.Join(" ", new[] { icon, title }.Where(s => !string.IsNullOrWhiteSpace(s)));

        var document = new StringBuilder();

        // The title is encoded for the title element and the heading for h1, but the body is
        // appended as prepared HTML without encoding.
        document.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>").Append(WebUtility.HtmlEncode(title ?? string.Empty))
            .Append("</title><style>").Append(Styles).Append("</style></head><body>");

        if (!string.IsNullOrEmpty(heading))
            document.Append("<h1 class=\"page-title\">").Append(WebUtility.HtmlEncode(heading)).Append("</h1>");

        return document.Append(body).Append("</body></html>").ToString();
    }

    private static string FileNameOf(string? title)
    {
        // Example: Plan/Draft? becomes Plan Draft with a trailing space, which Trim removes, and
        // trailing dots are then cut. Names over 120 characters are cut and trimmed again, because
        // the cut may end on a space.
        var name = InvalidFileNameChars.Replace(title ?? string.Empty, " ").Trim().TrimEnd('.');
        if (name.Length > 120)
            name = name.Substring(0, 120).Trim();

        // An empty name, for example from a null or punctuation-only title, falls back to page, so
        // RenderAsync always has a base name for its .pdf and .html suffixes.
        return string.IsNullOrEmpty(name) ? "page" : name;
    }

    private static bool HasClass(HtmlNode node, string name)
        => node.GetAttributeValue("class", string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries).Contains(name, StringComparer.Ordinal);

    private static string? EmojiOf(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        var encoded = value.StartsWith("e=", StringComparison.Ordinal) ? value.Substring(2) : value;

        try
        {
            return Uri.UnescapeDataString(encoded);
        }
        catch (UriFormatException)
        {
            // A value that cannot be unescaped gives null, which leaves an empty span in place of
            // the callout image.
            return null;
        }
    }
}
