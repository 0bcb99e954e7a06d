/*
 * Holds an upload action: the untyped request, file ids, the resulting DocumentInfo and the target
 * directory's id and name.
 */
using TORTELIO.Storage.Server.Dal.Files.Entities;

namespace TORTELIO.Storage.Server.Services.Impl.UserActions
{
    public sealed class UploadDocumentUserActionJson : UserActionJsonBase
    {
        public object Request { get; set; } = null;

        public long? FileId { get; set; } = null;

        /// <summary>
        /// ExitstFileId is kept apart from FileId. Both are nullable and stay null when not set.
        /// </summary>
        public long? ExitstFileId { get; set; } = null;

        public DocumentInfo Document { get; set; } = null;

        public long? DirectoryId { get; set; } = null;

        public string DirectoryName { get; set; } = null;
    }
}
