/*
 * Client-facing shape of a message attachment, filled field by field from a stored AttachmentRow
 * through From. The only conversion is the numeric Kind column, which is cast to AttachmentKind;
 * the nullable media fields stay null whenever the row has no value for them.
 */
using TORTELIO.Dialogs.Service.Data;

namespace TORTELIO.Dialogs.Service.Models;

// Вложение сообщения как его видит клиент.
public sealed class AttachmentDto
{
    // Id файла в общем файловом хранилище.
    public long FileId { get; set; }

    public string Name { get; set; }

    public long Size { get; set; }

    public string MimeType { get; set; }

    public AttachmentKind Kind { get; set; }

    // Длительность в миллисекундах.
    public int? DurationMs { get; set; }

    public int? Width { get; set; }

    public int? Height { get; set; }

    public string Waveform { get; set; }

    public long? DocumentId { get; set; }

    public string ReadUid { get; set; }

    /// <summary>
    /// Copies every column unchanged. A Kind number that has no AttachmentKind member still casts
    /// without error and yields an unnamed enum value.
    /// </summary>
    public static AttachmentDto From(AttachmentRow row) => new()
    {
        FileId = row.FileId,
        Name = row.Name,
        Size = row.Size,
        MimeType = row.MimeType,
        Kind = (AttachmentKind)row.Kind,
        DurationMs = row.DurationMs,
        Width = row.Width,
        Height = row.Height,
        Waveform = row.Waveform,
        DocumentId = row.DocumentId,
        ReadUid = row.ReadUid
    };
}
