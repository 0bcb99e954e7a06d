// Stand-in for FileStorage.Contracts.Rest: HTTP client of the remote file store keyed by id
// (paths under /api/v1/files; ids, names and ranges in the query, file bodies as octet streams).
using System.IO;
using System.Net.Http;
using Service.Registry.Common.Entities;

namespace FileStorage.Contracts.Rest.Impl.FileStorage
{
    public class FileStorageRestService : RestClientResponseBase, IFileStorageRestService
    {
        private readonly RestCaller _caller;

        public FileStorageRestService(RestClientResponseSettings settings)
            : base(settings)
        {
            _caller = new RestCaller(settings.Host);
        }

        public string GetIdByExternal(string externalId)
        {
            return _caller.Send<string>(HttpMethod.Get, _caller.Url("/api/v1/files/id", ("externalId", externalId)));
        }

        public bool Delete(string id, string storageName)
        {
            return _caller.Send<bool>(HttpMethod.Delete, _caller.Url("/api/v1/files", ("id", id), ("storage", storageName)));
        }

        public void SaveBytes(string externalId, string storageName, Stream stream, string uid)
        {
            _caller.Send(HttpMethod.Post, _caller.Url("/api/v1/files", ("externalId", externalId), ("storage", storageName), ("uid", uid)), stream);
        }

        public void WriteToStream(string id, string storageName, Stream target)
        {
            using (var stream = _caller.GetStream(_caller.Url("/api/v1/files", ("id", id), ("storage", storageName))))
            {
                if (stream == null)
                {
                    throw new FileNotFoundException("No file " + id + " in storage " + storageName);
                }

                stream.CopyTo(target);
            }
        }

        public bool Exists(string externalId, string storageName)
        {
            return _caller.Send<bool>(HttpMethod.Get, _caller.Url("/api/v1/files/exists", ("externalId", externalId), ("storage", storageName)));
        }

        public long GetSize(string externalId, string storageName)
        {
            return _caller.Send<long>(HttpMethod.Get, _caller.Url("/api/v1/files/size", ("externalId", externalId), ("storage", storageName)));
        }

        public byte[] GetBytes(string externalId, long offset, int count, string storageName)
        {
            using (var stream = _caller.GetStream(_caller.Url("/api/v1/files/bytes",
                ("externalId", externalId), ("offset", offset), ("count", count), ("storage", storageName))))
            {
                return stream?.ToArray();
            }
        }
    }
}
