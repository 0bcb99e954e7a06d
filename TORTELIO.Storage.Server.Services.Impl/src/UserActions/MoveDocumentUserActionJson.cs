/*
 * Describes a document move between two directories, keeping the document's earlier name apart
 * from the document entity.
 */
using TORTELIO.Storage.Server.Dal.Files.Entities;

namespace TORTELIO.Storage.Server.Services.Impl.UserActions
{
    public sealed class MoveDocumentUserActionJson: UserActionJsonBase
    {
        public DocumentInfo Document { get; set; }

        public string OriginDocumentName { get; set; }

        /// <summary>
        /// Source directory; NewDirectory is the destination.
        /// </summary>
        public DocumentDirectory OldDirectory { get; set; }

        public DocumentDirectory NewDirectory { get; set; }
    }
}
