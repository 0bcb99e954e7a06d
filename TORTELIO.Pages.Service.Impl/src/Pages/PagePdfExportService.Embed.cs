using Microsoft.Extensions.Logging;

namespace TORTELIO.Pages.Service.Impl.Pages;

public sealed partial class PagePdfExportService
{
    /// <summary>
    /// Reads a stored image the user may see and returns it as a data URI with the budget left
    /// after it; a missing, unreadable, non-image or over-budget file gives null and the budget
    /// unchanged.
    /// </summary>
    private async Task<(string? dataUri, long remaining)> EmbedAsync(string id, long userId, long maxBytes, CancellationToken cancellationToken)
    {
        try
        {
            var file = await _files.OpenAsync(id, cancellationToken).ConfigureAwait(false);
            if (file?.PhysicalPath == null || !File.Exists(file.PhysicalPath)
                || (!file.IsPublic && !await _files.CanReadAsync(file, userId, cancellationToken).ConfigureAwait(false)))
                return (null, maxBytes);

            var contentType = file.ContentType?.Trim().ToLowerInvariant() ?? string.Empty;
            if (!contentType.StartsWith("image/", StringComparison.Ordinal))
                return (null, maxBytes);

            var length = new FileInfo(file.PhysicalPath).Length;
            if (length > maxBytes)
            {
                _logger.LogWarning("Экспорт PDF: картинка {FileId} ({Bytes} байт) не помещается в лимит {Left} байт", id, length, maxBytes);
                return (null, maxBytes);
            }

            var bytes = await File.ReadAllBytesAsync(file.PhysicalPath, cancellationToken).ConfigureAwait(false);
            return ("data:" + contentType + ";base64," + Convert.ToBase64String(bytes), maxBytes - bytes.Length);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Экспорт PDF: картинку {FileId} не удалось встроить", id);
            return (null, maxBytes);
        }
    }
}
