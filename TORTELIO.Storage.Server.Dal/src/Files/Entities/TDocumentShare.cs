/*
 * Links a document id to an owner and a recipient user id.
 */
namespace TORTELIO.Storage.Server.Dal.Files.Entities
{
    public sealed class TDocumentShare
    {
        public long ToUserId { get; set; }

        public long DocumentId { get; set; }

        public long OwnerId { get; set; }
    }
}
