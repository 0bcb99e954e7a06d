/*
 * Stored document bytes, its file name and the time they expire.
 */
namespace TORTELIO.Pages.Service.Conversion;

public sealed class ConversionSource
{
    public byte[] Content { get; init; }

    public string FileName { get; init; }

    public DateTime ExpiresAt { get; init; }
}
