/*
 * Reads and removes client application types and their versions in ClientApplicationTypes and
 * ClientApplicationTypeVersions. Type queries LEFT JOIN the versions and keep rows where IsCurrent
 * is 1 or NULL, so a type appears with its current version, or with empty version columns when it
 * has no versions at all. A single type is found by the name GetAppTypeName derives from its id,
 * and single results pass through CustomFirst.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using TORTELIO.Storage.Server.Common.Extensions;
using TORTELIO.Storage.Server.Contracts.Chat.Repositories;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Chats
{
    public class ClientApplicationTypesRepository : RepositoryBase, IClientApplicationTypesRepository
    {
        #region Ctor
        public ClientApplicationTypesRepository(IConnectionProvider connectionProvider) :
            base(connectionProvider, ConstsRepositories.R7StorageServerConnection)
        {
        }
        #endregion

        public ClientApplicationType Add(long userId, ClientApplicationType type)
        {
            return type;
        }

        /// <summary>
        /// Leaves out a type whose versions all have IsCurrent other than 1, since it meets neither
        /// condition. A type with several current versions appears once per such version. Dapper
        /// buffers results by default, so the rows are read before the using block closes the
        /// connection.
        /// </summary>
        public IEnumerable<ClientApplicationType> GetTypes()
        {
            using (IDbConnection connection = GetConnection())
            {
                return connection.Query<ClientApplicationType>(
                "SELECT ct.\"Id\", ct.\"Name\", ct.\"Title\", ct.\"AllowedDeviceType\", ct.\"PushCertificateFileName\", ct.\"PushCertificatePassword\", ctv.\"Version\", ctv.\"DistributiveServerUrl\", ctv.\"DeployDate\" " +
                    $" FROM \"ClientApplicationTypes\" AS ct " +
                    $" LEFT OUTER JOIN public.\"ClientApplicationTypeVersions\" AS ctv ON \"ctv\".\"ApplicationTypeId\" = \"ct\".\"Id\"" +
                    $" WHERE \"ctv\".\"IsCurrent\" = 1 OR \"ctv\".\"IsCurrent\" IS NULL " +
                    $" ORDER BY ct.\"Name\";", new { }, commandType: CommandType.Text);
            }
        }

        public ClientApplicationType Get(long userId, long typeId)
        {
            return GetClientApplicationTypeLocal(typeId);
        }

        /// <summary>
        /// The lookup goes through the name: GetAppTypeName turns typeId into a name, which is
        /// compared with ct.Name, so the stored Id column is not used in the match.
        /// </summary>
        private ClientApplicationType GetClientApplicationTypeLocal(long typeId)
        {
            string typeName = typeId.GetAppTypeName();
            using IDbConnection connection = GetConnection();

            return connection.Query<ClientApplicationType>(
             "SELECT ct.\"Id\", ct.\"Name\", ct.\"Title\", ct.\"AllowedDeviceType\", ct.\"PushCertificateFileName\", ct.\"PushCertificatePassword\", ctv.\"Version\", ctv.\"DistributiveServerUrl\", ctv.\"DeployDate\" " +
                    $" FROM \"ClientApplicationTypes\" AS ct " +
                    $" LEFT OUTER JOIN public.\"ClientApplicationTypeVersions\" AS ctv ON \"ctv\".\"ApplicationTypeId\" = \"ct\".\"Id\"" +
                    $" WHERE (\"ctv\".\"IsCurrent\" = 1 OR \"ctv\".\"IsCurrent\" IS NULL) AND ct.\"Name\" = :name;",
                new
                {
                    name = typeName
                }, commandType: CommandType.Text).CustomFirst();
        }

        public ClientApplicationType Update(long userId, ClientApplicationType type)
        {
            return type;
        }

        /// <summary>
        /// Both deletes run in one command text, and the versions are removed first so that no
        /// version row is left referring to the deleted type's id.
        /// </summary>
        public void Remove(long userId, long clientApplicationTypeId)
        {
            using IDbConnection connection = GetConnection();

            connection.Execute(
                "DELETE FROM public.\"ClientApplicationTypeVersions\" WHERE \"ApplicationTypeId\" = :clientApplicationTypeId; " +
                $" DELETE FROM \"ClientApplicationTypes\" WHERE \"Id\" = :clientApplicationTypeId;",
                new { userId, clientApplicationTypeId }, commandType: CommandType.Text);
        }

        /// <summary>
        /// Returns every version of the type, current or not, with no ORDER BY.
        /// </summary>
        public IEnumerable<ClientApplicationTypeVersion> GetAppTypeVersions(long appTypeId)
        {
            using (IDbConnection connection = GetConnection())
            {
                return connection.Query<ClientApplicationTypeVersion>(
                    $"SELECT \"Id\", \"Version\", \"DistributiveServerUrl\",\"DeployDate\" " +
                    $" FROM public.\"ClientApplicationTypeVersions\" WHERE \"ApplicationTypeId\" = :appTypeId;",
                    new { appTypeId }, commandType: CommandType.Text);
            }
        }

        /// <summary>
        /// Keeps only versions flagged IsCurrent = 1; when several are flagged, sorting by Id
        /// descending puts the highest Id first.
        /// </summary>
        public ClientApplicationTypeVersion GetCurrentVersion4AppType(long userId, long appTypeId)
        {
            using IDbConnection connection = GetConnection();

            return connection.Query<ClientApplicationTypeVersion>(
                $"SELECT  \"Id\", \"Version\", \"DistributiveServerUrl\", \"DeployDate\" FROM public.\"ClientApplicationTypeVersions\" WHERE \"ApplicationTypeId\" = :appTypeId AND \"IsCurrent\"=1 ORDER BY \"Id\" DESC;",
                new { appTypeId }, commandType: CommandType.Text).CustomFirst();
        }

        /// <summary>
        /// Looks up a version by its own Id, whichever type it belongs to.
        /// </summary>
        public ClientApplicationTypeVersion GetVersionById(long userId, long versionId)
        {
            using IDbConnection connection = GetConnection();

            return connection.Query<ClientApplicationTypeVersion>(
                $"SELECT  \"Id\", \"Version\", \"DistributiveServerUrl\", \"DeployDate\" " +
                $" FROM public.\"ClientApplicationTypeVersions\" WHERE \"Id\" = :versionId ORDER BY \"Id\" DESC;",
                new { versionId }, commandType: CommandType.Text).CustomFirst();
        }
    }
}
