// Stand-in for FileStorage.Contracts.Rest: HTTP client of the remote folder-structured file store
// (paths under /api/v1/folders; ids and names in the query, file bodies as octet streams).
using System.IO;
using System.Net.Http;
using Service.Registry.Common.Entities;

namespace FileStorage.Contracts.Rest.Impl.FileStorage
{
    public class FolderStorageRestService : RestClientResponseBase, IFolderStorageRestService
    {
        private readonly RestCaller _caller;

        public FolderStorageRestService(RestClientResponseSettings settings)
            : base(settings)
        {
            _caller = new RestCaller(settings.Host);
        }

        public void Move(string directoryId, string toDirectoryId, string fileId, string storageName)
        {
            _caller.Send(HttpMethod.Post, _caller.Url("/api/v1/folders/move",
                ("directoryId", directoryId), ("toDirectoryId", toDirectoryId), ("fileId", fileId), ("storage", storageName)));
        }

        public string GetIdByExternal(string externalId)
        {
            return _caller.Send<string>(HttpMethod.Get, _caller.Url("/api/v1/folders/id", ("externalId", externalId)));
        }

        public void Write(string folderId, string fileId, string storageName, Stream stream, string uid)
        {
            _caller.Send(HttpMethod.Post, File(folderId, fileId, storageName, "/file", ("uid", uid)), stream);
        }

        public Stream GetStream(string directoryId, string fileId, string storageName)
        {
            return _caller.GetStream(File(directoryId, fileId, storageName, "/file"));
        }

        public bool IsExists(string directoryId, string fileId, string storageName)
        {
            return _caller.Send<bool>(HttpMethod.Get, File(directoryId, fileId, storageName, "/exists"));
        }

        public bool Delete(string directoryId, string fileId, string storageName)
        {
            return _caller.Send<bool>(HttpMethod.Delete, File(directoryId, fileId, storageName, "/file"));
        }

        public long GetSize(string directoryId, string fileId, string storageName)
        {
            return _caller.Send<long>(HttpMethod.Get, File(directoryId, fileId, storageName, "/size"));
        }

        private string File(string directoryId, string fileId, string storageName, string path, params (string, object)[] more)
        {
            var query = new (string, object)[] { ("directoryId", directoryId), ("fileId", fileId), ("storage", storageName) };
            return _caller.Url("/api/v1/folders" + path, [.. query, .. more]);
        }
    }
}
