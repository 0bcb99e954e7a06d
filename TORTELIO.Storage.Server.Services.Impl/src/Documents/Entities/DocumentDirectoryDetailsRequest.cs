/*
 * Lists the ids of the directories whose details are being requested.
 */
namespace TORTELIO.Storage.Server.Services.Impl.Documents.Entities
{
    public sealed class DocumentDirectoryDetailsRequest
    {
        public long[] DirectoryIds { get; set; }
    }
}
