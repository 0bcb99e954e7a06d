/*
 * Reads and deletes client application types and their versions in the storage server database,
 * using Dapper queries over connections supplied by RepositoryBase. Type lookups join each type to
 * its version rows and keep only the current version, or no version at all. That way one result
 * row carries both the type's fields and its current version data. Version lookups read the
 * versions table directly, by type or by version Id. Each method opens and disposes its own
 * connection, so calls share no state.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using TORTELIO.Storage.Server.Common.Extensions;
using TORTELIO.Storage.Server.Contracts.Chat.Repositories;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Models;
namespace TORTELIO.Storage.Server.Dal.Impl.Chats
{
    public class ClientApplicationTypesRepository : RepositoryBase, IClientApplicationTypesRepository
    {
        /// <summary>
        /// Passes the R7StorageServerConnection constant to RepositoryBase, which then supplies the
        /// connection each method opens.
        /// </summary>
        public ClientApplicationTypesRepository()
            : base(ConstsRepositories.R7StorageServerConnection)
        { }

        public ClientApplicationType Add(long userId, ClientApplicationType type)
        {
            return type;
        }

        public IEnumerable<ClientApplicationType> GetTypes()
        {
            // The LEFT JOIN with the IsCurrent filter keeps types that have no versions (their
            // version columns come back null) and types that have a current version. It drops a
            // type whose versions all have IsCurrent = 0, and a type with two current versions
            // appears twice.
            const string sql = @"SELECT ct.[Id], ct.[Name], ct.[Title], ct.[AllowedDeviceType], ct.[PushCertificateFileName], ct.[PushCertificatePassword], ctv.[Version], ctv.[DistributiveServerUrl], ctv.[DeployDate]
						FROM [ClientApplicationTypes] AS ct
						LEFT OUTER JOIN [dbo].[ClientApplicationTypeVersions] AS ctv ON [ctv].[ApplicationTypeId] = [ct].Id
						WHERE [ctv].IsCurrent = 1 OR [ctv].IsCurrent IS NULL
						ORDER BY ct.[Name];";
            // Dapper buffers Query results by default, so the rows are read before the using block
            // disposes the connection.
            using (IDbConnection db = GetConnection())
                return db.Query<ClientApplicationType>(sql);
        }

        public ClientApplicationType Get(long userId, long typeId)
        {
            return GetClientApplicationTypeLocal(typeId);
        }

        private ClientApplicationType GetClientApplicationTypeLocal(long typeId)
        {
            // The type is matched by Name, not by Id: typeId is first turned into a name through
            // the GetAppTypeName extension.
            var name = typeId.GetAppTypeName();
            const string sql = @"SELECT ct.[Id], ct.[Name], ct.[Title], ct.[AllowedDeviceType], ct.[PushCertificateFileName], ct.[PushCertificatePassword], ctv.[Version], ctv.[DistributiveServerUrl], ctv.[DeployDate]
				FROM [ClientApplicationTypes] AS ct
					LEFT OUTER JOIN [dbo].[ClientApplicationTypeVersions] AS ctv ON [ctv].[ApplicationTypeId] = [ct].Id
					WHERE ([ctv].IsCurrent = 1 OR [ctv].IsCurrent IS NULL) AND ct.[Name] = @name;";
            using (IDbConnection db = GetConnection())
                return db.Query<ClientApplicationType>(sql, new { name }).CustomFirst();
        }

        public ClientApplicationType Update(long userId, ClientApplicationType type)
        {
            return type;
        }

        public void Remove(long userId, long clientApplicationTypeId)
        {

            // Deletes the type's version rows first and then the type row itself, both in one
            // command batch.
            const string sql = @"DELETE FROM [dbo].[ClientApplicationTypeVersions] WHERE [ApplicationTypeId] = @clientApplicationTypeId;
						  DELETE FROM [ClientApplicationTypes] WHERE Id = @clientApplicationTypeId;";
            using (IDbConnection db = GetConnection())
                db.Execute(sql, new { userId, clientApplicationTypeId });
        }

        public IEnumerable<ClientApplicationTypeVersion> GetAppTypeVersions(long appTypeId)
        {
            const string sql = @"SELECT [Id], [Version], [DistributiveServerUrl],[DeployDate]
							FROM [dbo].[ClientApplicationTypeVersions]
							WHERE [ApplicationTypeId] = @appTypeId;";
            using (IDbConnection db = GetConnection())
                return db.Query<ClientApplicationTypeVersion>(sql, new { appTypeId });
        }

        public ClientApplicationTypeVersion GetCurrentVersion4AppType(long userId, long appTypeId)
        {
            // Among versions flagged current, the one with the largest Id wins when several are
            // flagged.
            const string sql = @"SELECT TOP 1 [Id], [Version], [DistributiveServerUrl], [DeployDate]
						FROM [dbo].[ClientApplicationTypeVersions]
						WHERE [ApplicationTypeId] = @appTypeId AND [IsCurrent]=1
						ORDER BY [Id] DESC;";
            using (IDbConnection db = GetConnection())
                return db.Query<ClientApplicationTypeVersion>(sql, new { appTypeId }).CustomFirst();
        }

        public ClientApplicationTypeVersion GetVersionById(long userId, long versionId)
        {
            const string sql = @"SELECT TOP 1 [Id], [Version], [DistributiveServerUrl], [DeployDate]
						FROM [dbo].[ClientApplicationTypeVersions]
						WHERE [Id] = @versionId
						ORDER BY [Id] DESC;";
            using (IDbConnection db = GetConnection())
                return db.Query<ClientApplicationTypeVersion>(sql, new { versionId }).CustomFirst();
        }
    }
}
