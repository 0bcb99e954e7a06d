/*
 * Holds a download made through a link: the LinkItem, the version number and the DocumentInfo.
 */
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Dal.Files.Entities;

namespace TORTELIO.Storage.Server.Services.Impl.UserActions
{
    public sealed class DownloadDocumentByLinkUserActionJson: UserActionJsonBase
    {
        public LinkItem Link { get; set; } = null;

        /// <summary>
        /// Version has no initializer and so defaults to 0.
        /// </summary>
        public long Version { get; set; }

        public DocumentInfo Document { get; set; } = null;
    }
}
