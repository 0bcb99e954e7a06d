/*
 * Declares building string paths for a folder id, with or without a document name.
 */
namespace TORTELIO.Storage.Server.Services
{
    public interface ICreatePathService
    {
        string GetDocumentPath(string documentName, long folderId);

        string GetPath(long folderId);
    }
}
