using System.Collections.Generic;
using TORTELIO.Storage.Server.Dal.Files.Entities;

namespace TORTELIO.Storage.Server.Services.Impl.Contacts
{
    /// <summary>
    /// Full-text index of the documents' content.
    /// </summary>
    public interface ISearchDocumentService
    {
        void Indexing(DocumentInfo document, string text);

        List<DocumentInfo> Search(string text, long userId, SearchField field);
    }
}
