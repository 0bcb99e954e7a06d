/*
 * Maps a document id from one side to another as a FromId, ToId pair.
 */
namespace TORTELIO.Storage.Server.Dal.Files
{
    public sealed class ExportedDocument
    {
        public long FromId { get; set; }

        public long ToId { get; set; }
    }
}
