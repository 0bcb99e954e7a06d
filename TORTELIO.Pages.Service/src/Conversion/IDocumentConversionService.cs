/*
 * Declares conversion of document bytes from one file type to another, returning the converted
 * bytes, with a title passed along.
 */
namespace TORTELIO.Pages.Service.Conversion;

public interface IDocumentConversionService
{
    Task<byte[]> ConvertAsync(
        byte[] source,
        string fileType,
        string outputType,
        string title,
        CancellationToken cancellationToken = default);
}
