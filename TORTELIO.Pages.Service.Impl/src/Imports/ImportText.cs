namespace TORTELIO.Pages.Service.Impl.Imports;

/// <summary>
/// Path helpers for entries of an imported ZIP package and the links that point at them.
/// </summary>
internal static class ImportText
{
    /// <summary>
    /// "./img\\a%20b.png", "/img/x/../a b.png" and "img/a b.png" all give "img/a b.png"; a query or
    /// fragment is dropped.
    /// </summary>
    public static string NormalizePath(string? path)
    {
        var value = (path ?? string.Empty).Split('?', '#')[0].Replace('\\', '/');
        try
        {
            value = Uri.UnescapeDataString(value);
        }
        catch (UriFormatException)
        {
        }

        var parts = new List<string>();
        foreach (var part in value.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (part == ".")
                continue;
            if (part == "..")
            {
                if (parts.Count > 0)
                    parts.RemoveAt(parts.Count - 1);
                continue;
            }
            parts.Add(part);
        }
        return string.Join('/', parts);
    }

    /// <summary>Lower-case extension without the dot: "Page.HTML" gives "html", "README" gives "".</summary>
    public static string Extension(string? name)
    {
        var file = NormalizePath(name);
        var slash = file.LastIndexOf('/');
        var dot = file.LastIndexOf('.');
        return dot > slash + 1 ? file[(dot + 1)..].ToLowerInvariant() : string.Empty;
    }

    /// <summary>Number of folders above the entry: "a.html" is 0, "docs/a.html" is 1.</summary>
    public static int Depth(string? path) => NormalizePath(path).Count(c => c == '/');
}
