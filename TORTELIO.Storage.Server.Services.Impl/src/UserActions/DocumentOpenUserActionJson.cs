/*
 * Holds a document-open action: the request and response as untyped objects, the DocumentInfo and
 * the LinkItem.
 */
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Dal.Files.Entities;

namespace TORTELIO.Storage.Server.Services.Impl.UserActions
{
    public sealed class DocumentOpenUserActionJson : UserActionJsonBase
    {
        /// <summary>
        /// Request and Response are typed as object, so any value fits and readers must cast them.
        /// </summary>
        public object Request { get; set; } = null;

        public object Response { get; set; } = null;

        public DocumentInfo Document { get; set; } = null;

        public LinkItem Link { get; set; } = null;
    }
}
