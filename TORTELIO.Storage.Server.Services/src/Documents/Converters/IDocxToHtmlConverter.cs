/*
 * Declares conversion of a document stream to an HTML string, with an overload that also takes a
 * title.
 */
using System.IO;

namespace TORTELIO.Storage.Server.Services.Documents.Converters
{
    public interface IDocxToHtmlConverter
    {
        string Convert(Stream stream, string title);

        string Convert(Stream stream);
    }
}
