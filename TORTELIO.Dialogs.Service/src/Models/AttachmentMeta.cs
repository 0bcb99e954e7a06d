/*
 * Holds a file reference with optional duration, pixel size, waveform and document id; any field
 * the client did not compute stays null.
 */
namespace TORTELIO.Dialogs.Service.Models;

// Метаданные вложения, которые клиент посчитал у выбранного файла.
public sealed class AttachmentMeta
{
    public long FileId { get; set; }

    public long? DocumentId { get; set; }

    public AttachmentKind Kind { get; set; }

    public int? DurationMs { get; set; }

    public int? Width { get; set; }

    public int? Height { get; set; }

    // То же, что AttachmentDto.Waveform.
    public string Waveform { get; set; }
}
