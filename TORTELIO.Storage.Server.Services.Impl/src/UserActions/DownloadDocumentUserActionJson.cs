/*
 * Holds a document download with the LinkItem, version and DocumentInfo. Its members match the
 * by-link class, but it is a separate type.
 */
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Dal.Files.Entities;

namespace TORTELIO.Storage.Server.Services.Impl.UserActions
{
    public sealed class DownloadDocumentUserActionJson: UserActionJsonBase
    {
        public LinkItem Link { get; set; } = null;

        public long Version { get; set; }

        public DocumentInfo Document { get; set; } = null;
    }
}
