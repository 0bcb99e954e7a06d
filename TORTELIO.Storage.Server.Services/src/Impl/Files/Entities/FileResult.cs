/*
 * Bundles a content stream with the file's metadata and two external string ids.
 */
using System.IO;


namespace TORTELIO.Storage.Server.Services.Impl.Files.Entities
{
    public sealed class FileResult
    {
        public Stream Stream { get; set; }

        public FileDataModel File { get; set; }

        public string ExternalFolderId { get; set; }

        public string ExternalId { get; set; }
    }
}
