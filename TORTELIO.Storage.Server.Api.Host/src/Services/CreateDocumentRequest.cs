/*
 * Holds the optional directory id, name and MIME type for a new document.
 */
namespace TORTELIO.Storage.Server.Api.Host.Services
{
    public sealed class CreateDocumentRequest
    {
        public long? DirectoryId { get; set; }

        public string? Name { get; set; }

        public string? MimeType { get; set; }
    }
}
