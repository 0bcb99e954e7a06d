/*
 * Upload given as a stream factory with its length, file name and content type.
 */
namespace TORTELIO.Pages.Service.Imports;

public sealed class ImportUpload
{
    public Func<Stream> Open { get; init; }

    public long Length { get; init; }

    public string FileName { get; init; }

    public string ContentType { get; init; }
}
