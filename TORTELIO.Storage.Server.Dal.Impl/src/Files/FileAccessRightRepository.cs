/*
 * Binds IFileAccessRightRepository to the storage server connection through RepositoryBase and
 * adds no queries of its own.
 */
using System.Data.SqlClient;
using Dapper;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Dal.Files;
using TORTELIO.Storage.Server.Dal.Files.Entities;

namespace TORTELIO.Storage.Server.Dal.Impl.Files
{
    public sealed class FileAccessRightRepository : RepositoryBase, IFileAccessRightRepository
    {
        public FileAccessRightRepository () : base (ConstsRepositories.R7StorageServerConnection)
        {            
        }
    }
}
