/*
 * Stores client application releases per device in ClientApplications, using soft deletion and
 * keeping one Actual row per device when rows are written. Create and Update first call
 * ResetActual on the same connection to demote any Actual row for the device to Active, and then
 * write, so the written row becomes the device's Actual one. Delete only sets the status to
 * Deleted, and List hides those rows unless ShowHidden is set.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Dal.ClientApplications;

namespace TORTELIO.Storage.Server.Dal.Impl.ClientApplications
{
    public class ClientApplicationsRepository : RepositoryBase, IClientApplicationsRepository
    {
        public ClientApplicationsRepository (): base(ConstsRepositories.R7StorageServerConnection)
        {
        }

        /// <summary>
        /// QuerySingle throws when no row or more than one row matches, so an unknown id comes back
        /// as an exception rather than null.
        /// </summary>
        public ClientApplication Get(int id)
        {
            using (var connection = GetConnection())
                return connection.QuerySingle<ClientApplication>(
                    @"SELECT [Id], [Device], [BundleIdentifier], [BundleVersion], [Description], [IpaFileId], [Status], [ReleaseDate], [UploadedAt] FROM [dbo].[ClientApplications] WHERE [Id] = @id",
                    new { id },
                    commandType: CommandType.Text);
        }

        public IEnumerable<ClientApplication> List(ClientApplicationListRequest request)
        {
            // Filters are collected as fixed SQL fragments and matching named parameters, then
            // joined with AND, so request values only ever reach the query as parameters.
            var conditions = new List<string>();

            var parameters = new DynamicParameters();
            // By default rows with Deleted status are left out; with ShowHidden true they are
            // returned as well.
            if (!request.ShowHidden) {
                conditions.Add("[Status] <> @deletedStatus");
				parameters.Add("@deletedStatus", ClientApplicationStatus.Deleted);
            }

            // A null or empty Device means no device filter.
            if (!string.IsNullOrEmpty(request.Device)) {
                conditions.Add("[Device] = @device");
                parameters.Add("@device", request.Device);
            }

            // With no filters the WHERE clause is left out entirely; with ShowHidden true and a
            // Device set, the condition is just WHERE [Device] = @device.
            var condition = conditions.FastAny() ? "WHERE " + string.Join(" AND ", conditions) : string.Empty;
            // Dapper buffers query results by default, so the sequence is fully read before the
            // connection is disposed.
            using (var connection = GetConnection())
                return connection.Query<ClientApplication>(
                    string.Format(@"SELECT [Id], [Device], [BundleIdentifier], [BundleVersion], [Description], [IpaFileId], [Status], [ReleaseDate], [UploadedAt] FROM [dbo].[ClientApplications] {0} ORDER BY [ReleaseDate] DESC", condition),
                    parameters,
                    commandType: CommandType.Text);
        }

        public bool Create(ClientApplication clientApplication)
        {
            using (var connection = GetConnection()) {
                // The device's current Actual row is demoted before the insert, so the reset
                // cannot touch the new row.
                if (clientApplication.Status == ClientApplicationStatus.Actual)
                    ResetActual(connection, clientApplication.Device);

                // SELECT @@identity returns the identity value just generated on this connection,
                // and it is written back to clientApplication.Id. UploadedAt is always set to the
                // current UTC time here and is never taken from the argument.
                clientApplication.Id = connection.ExecuteScalar<int>(
                    @"INSERT INTO [dbo].[ClientApplications] ([Device], [BundleIdentifier], [BundleVersion], [Description], [IpaFileId], [Status], [ReleaseDate], [UploadedAt]) VALUES (@device, @bundleIdentifier, @bundleVersion, @description, @ipaFileId, @status, @releaseDate, @uploadedAt); SELECT @@identity;",
                    new { 
                        clientApplication.Device,
                        clientApplication.BundleIdentifier,
                        clientApplication.BundleVersion,
                        clientApplication.Description,
                        clientApplication.IpaFileId,
                        clientApplication.Status,
                        clientApplication.ReleaseDate,
                        UploadedAt = System.DateTime.UtcNow
                    },
                    commandType: CommandType.Text
                );
                // Success is reported as a positive new Id.
                return clientApplication.Id > 0;
            }
        }

        public bool Update(ClientApplication clientApplication)
        {
            using (var connection = GetConnection()) {
                // Device may be changed, so the reset applies to the new device. If this row was
                // already Actual for that device, it is briefly set to Active and then set back to
                // Actual by the UPDATE.
                if (clientApplication.Status == ClientApplicationStatus.Actual)
                    ResetActual(connection, clientApplication.Device);
                // UploadedAt is not changed here. The result is true only when a row with this Id
                // exists, but the reset above has run either way.
                return connection.Execute(
                    @"UPDATE [dbo].[ClientApplications] SET [Device] = @device, [BundleIdentifier] = @bundleIdentifier, [BundleVersion] = @bundleVersion, [Description] = @description, [IpaFileId] = @ipaFileId, [Status] = @status, [ReleaseDate] = @releaseDate WHERE [Id] = @id",
                    new
                    {
                        clientApplication.Id,
                        clientApplication.Device,
                        clientApplication.BundleIdentifier,
                        clientApplication.BundleVersion,
                        clientApplication.Description,
                        clientApplication.IpaFileId,
                        clientApplication.Status,
                        clientApplication.ReleaseDate
                    },
                    commandType: CommandType.Text
                ) > 0;
            }
        }

        /// <summary>
        /// The row stays in the table with Status set to Deleted, and the result is false when no
        /// row has that id. Deleting a device's Actual row leaves that device with no Actual entry.
        /// </summary>
        public bool Delete(int id)
        {
            using (var connection = GetConnection())
                return connection.Execute(
                    @"UPDATE [dbo].[ClientApplications] SET [Status] = @status WHERE [Id] = @id",
                    new { id, status = ClientApplicationStatus.Deleted },
                    commandType: CommandType.Text
                ) > 0;
        }

        /// <summary>
        /// Runs on the caller's open connection and demotes every Actual row for the device to
        /// Active; if there is no such row, nothing changes.
        /// </summary>
        static void ResetActual(IDbConnection connection, string device)
        {
            connection.Execute(
                @"UPDATE [dbo].[ClientApplications] SET [Status] = @activeStatus WHERE [Device] = @device AND [Status] = @actualStatus",
                new {
                    device,
                    activeStatus = ClientApplicationStatus.Active,
                    actualStatus = ClientApplicationStatus.Actual
                },
                commandType: CommandType.Text
            );
        }
    }
}
