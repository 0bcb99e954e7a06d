// Stand-in for the document server that the Pages host converts pages with. The document server
// is a renderer and is not rebuilt: this program answers POST /ConvertService.ashx the way the
// Pages host calls it. It checks the HS256 JWT of the request (header "Authorization: Bearer ..."
// or the body's "token") against DocumentServer:Secret when one is set, fetches the source from
// the request's url, and for outputtype "pdf" returns the address of a minimal valid PDF it builds
// itself from the source's text (one page per 60 lines, Helvetica, characters outside Latin-1
// shown as '?'), for "txt" the address of that text in UTF-8. Other output types answer error -9
// (cannot detect format).
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace PagesDocumentServer;

public static class DocumentServerApp
{
    public static void Main(string[] args) => Create(args).Run();

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
            builder.WebHost.UseUrls("http://127.0.0.1:5312");
        builder.Services.AddHttpClient();
        var app = builder.Build();
        var secret = app.Configuration["DocumentServer:Secret"] ?? "pages-docserver-secret";
        var results = new ConcurrentDictionary<string, byte[]>(StringComparer.Ordinal);

        app.MapPost("/ConvertService.ashx", async (HttpRequest request, IHttpClientFactory http) =>
        {
            var body = await JsonNode.ParseAsync(request.Body) as JsonObject ?? new JsonObject();
            if (secret.Length > 0)
            {
                var header = request.Headers.Authorization.ToString();
                var jwt = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..] : (string)body["token"];
                if (!ValidJwt(jwt, secret))
                    return Results.Json(new { error = -8 });
            }
            var txt = string.Equals((string)body["outputtype"], "txt", StringComparison.OrdinalIgnoreCase);
            if (!txt && !string.Equals((string)body["outputtype"], "pdf", StringComparison.OrdinalIgnoreCase))
                return Results.Json(new { error = -9 });

            string source;
            try
            {
                using var response = await http.CreateClient().GetAsync((string)body["url"]);
                if (!response.IsSuccessStatusCode)
                    return Results.Json(new { error = -4 });
                source = await response.Content.ReadAsStringAsync();
            }
            catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or UriFormatException)
            {
                return Results.Json(new { error = -4 });
            }

            var key = Guid.NewGuid().ToString("N") + (txt ? ".txt" : ".pdf");
            var text = TextOf(source, (string)body["filetype"]);
            results[key] = txt ? Encoding.UTF8.GetBytes(string.Join("\n", text)) : Pdf(text);
            return Results.Json(new { endConvert = true, percent = 100, fileUrl = $"{request.Scheme}://{request.Host}/results/{key}" });
        });

        app.MapGet("/results/{key}", (string key) =>
            results.TryRemove(key, out var file) ? Results.File(file, key.EndsWith(".txt") ? "text/plain" : "application/pdf") : Results.NotFound());

        return app;
    }

    static bool ValidJwt(string jwt, string secret)
    {
        var parts = jwt?.Split('.');
        if (parts is not { Length: 3 })
            return false;
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
        var signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1])))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(signature), Encoding.ASCII.GetBytes(parts[2]));
    }

    /// <summary>Plain text of the source: HTML loses its tags, block ends become line breaks.</summary>
    static List<string> TextOf(string source, string fileType)
    {
        if (fileType is "html" or "htm")
        {
            source = Regex.Replace(source, "<(script|style|head)[^>]*>.*?</\\1>", string.Empty, RegexOptions.Singleline | RegexOptions.IgnoreCase);
            source = Regex.Replace(source, "<(br|/p|/h[1-6]|/li|/div|/tr)[^>]*>", "\n", RegexOptions.IgnoreCase);
            source = WebUtility.HtmlDecode(Regex.Replace(source, "<[^>]+>", string.Empty));
        }
        return source.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
    }

    /// <summary>A PDF 1.4 file with one Helvetica text page per 60 lines and a correct xref table.</summary>
    static byte[] Pdf(List<string> lines)
    {
        var pages = lines.SelectMany(l => l.Chunk(90).Select(c => new string(c))).Chunk(60).Select(c => c.ToList()).DefaultIfEmpty(new List<string>()).ToList();
        var objects = new List<string>
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [" + string.Join(" ", pages.Select((_, i) => $"{4 + 2 * i} 0 R")) + $"] /Count {pages.Count} >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
        };
        foreach (var page in pages)
        {
            var text = new StringBuilder("BT /F1 11 Tf 50 800 Td 13 TL");
            foreach (var line in page)
                text.Append(" (").Append(Escape(line)).Append(") '");
            text.Append(" ET");
            var stream = text.ToString();
            objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents {objects.Count + 2} 0 R >>");
            objects.Add($"<< /Length {Encoding.Latin1.GetByteCount(stream)} >>\nstream\n{stream}\nendstream");
        }

        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Count; i++)
        {
            offsets.Add(Encoding.Latin1.GetByteCount(pdf.ToString()));
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = Encoding.Latin1.GetByteCount(pdf.ToString());
        pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets)
            pdf.Append($"{offset:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.Latin1.GetBytes(pdf.ToString());
    }

    static string Escape(string line)
        => new string(line.Select(c => c > 255 ? '?' : c).ToArray()).Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
}
