/*
 * Holds a document listing action as the DocumentDirectoryDataModel that was read, which is null
 * until assigned.
 */
using TORTELIO.Storage.Server.Services.Impl.Documents.Entities;

namespace TORTELIO.Storage.Server.Services.Impl.UserActions
{
    public sealed class GetDocumentsUserActionJson: UserActionJsonBase
    {
        public DocumentDirectoryDataModel Directory { get; set; } = null;
    }
}
