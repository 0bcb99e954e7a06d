/*
 * Records an add-document action with directory, name, MIME type and id. An optional nested
 * instance of this same class in Request gives a fallback name.
 */
namespace TORTELIO.Storage.Server.Services.Impl.UserActions
{
    public sealed class AddDocumentUserActionJson: UserActionJsonBase
    {
        public long? DirectoryId { get; set; } = null;

        public string Name { get; set; } = null;

        public string MimeType { get; set; } = null;

        public string DirectoryName { get; set; } = null;

        public long Id { get; set; } = 0;

        /// <summary>
        /// Request is of this same type, so an action can nest the request that produced it. Only
        /// its Name is read here.
        /// </summary>
        public AddDocumentUserActionJson Request { get; set; } = null;

        /// <summary>
        /// Returns Name when it is set, else Request's Name, else null. For example, Name null and
        /// Request.Name "a.txt" give "a.txt", and Request null gives null without throwing.
        /// </summary>
        public string GetDocName() => Name ?? Request?.Name;
    }
}
