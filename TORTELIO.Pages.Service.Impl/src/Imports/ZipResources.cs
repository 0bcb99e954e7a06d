/*
 * Indexes the file entries of a ZIP archive by normalized, case-insensitive path. It answers path
 * lookups and finds the shallowest HTML document. It disposes the archive only if it was given one
 * to own.
 */
using System.IO.Compression;

namespace TORTELIO.Pages.Service.Impl.Imports;

/// <summary>
/// Универсальное чтение ресурса из ZIP-пакета: записи ищутся по нормализованному пути без учёта регистра.
/// </summary>
internal sealed class ZipResources : IDisposable
{
    readonly ZipArchive? _owned;
    readonly Dictionary<string, ZipArchiveEntry> _entries = new(StringComparer.OrdinalIgnoreCase);

    public Guid Id { get; } = Guid.NewGuid();

    public ZipResources(IEnumerable<ZipArchiveEntry> entries, ZipArchive? owned = null)
    {
        _owned = owned;
        foreach (var entry in entries)
        {
            // Directory entries have an empty Name and are skipped.
            if (entry.Name.Length > 0)
                _entries.TryAdd(ImportText.NormalizePath(entry.FullName), entry);
        }
    }

    /// <summary>
    /// The lookup path is normalized the same way as the keys, so differences in case or form still
    /// match.
    /// </summary>
    public ZipArchiveEntry? Find(string path) => _entries.TryGetValue(ImportText.NormalizePath(path), out var e) ? e : null;

    /// <summary>Первый HTML-документ пакета: корень предпочтительнее вложенных путей.</summary>
    public ZipArchiveEntry? FirstHtml() => _entries.Values
        .Where(e => ImportText.Extension(e.Name) is "html" or "htm")
        .OrderBy(e => ImportText.Depth(e.FullName))
        .ThenBy(e => e.FullName, StringComparer.OrdinalIgnoreCase)
        .FirstOrDefault();

    /// <summary>
    /// An archive passed without ownership is left for the caller to dispose.
    /// </summary>
    public void Dispose() => _owned?.Dispose();
}
