/*
 * Holds a document-edit action with the request, the LinkItem used, a users string and the
 * document's id and name.
 */
using TORTELIO.Storage.Server.Contracts.Entities;

namespace TORTELIO.Storage.Server.Services.Impl.UserActions
{
    public sealed class DocumentEditUserActionJson : UserActionJsonBase
    {
        /// <summary>
        /// Request is typed as object, so any request instance fits; readers must cast it to reach
        /// its members.
        /// </summary>
        public object Request { get; set; } = null;

        public LinkItem Link { get; set; } = null;

        /// <summary>
        /// Users is a single string, not a list.
        /// </summary>
        public string Users { get; set; } = null;

        public long DocumentId { get; set; } = 0;

        public string DocumentName { get; set; } = null;
    }
}
