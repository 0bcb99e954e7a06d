/*
 * Stores client application builds per device in the ClientApplications table, and through its own
 * writes keeps a single build in Actual status per device. Before writing a row whose status is
 * Actual, Create and Update call ResetActual, which demotes that device's Actual rows to Active.
 * Delete only marks a row Deleted, and List hides such rows unless asked to show hidden ones. Get
 * fetches one row by id.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using Dapper;

using Npgsql;

using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Dal.ClientApplications;

namespace TORTELIO.Storage.Dal.Postgre.Impl.ClientApplications
{
    public class ClientApplicationsRepository : RepositoryBase, IClientApplicationsRepository
    {
        public ClientApplicationsRepository(IConnectionProvider connectionProvider) : base(connectionProvider, Server.Dal.ConstsRepositories.R7StorageServerConnection)
        {

        }

        public ClientApplication Get(int id)
        {
            using (var connection = GetConnection())
            {
                // Dapper's QuerySingle throws when no row or more than one row matches, so a
                // missing id surfaces as an exception rather than as null.
                return connection
                   .QuerySingle<ClientApplication>("SELECT \"Id\", \"Device\", \"BundleIdentifier\", \"BundleVersion\", \"Description\", \"IpaFileId\", \"Status\", \"ReleaseDate\", \"UploadedAt\" FROM public.\"ClientApplications\" WHERE \"Id\" = @id", new { id });
            }
        }

        public IEnumerable<ClientApplication> List(ClientApplicationListRequest request)
        {
            // Filters are collected as separate conditions and joined with AND. With ShowHidden
            // false and Device set, the clause becomes WHERE "Status" <> @deletedStatus AND
            // "Device" = @device; with neither, it is empty.
            var wheres = new List<string>();
            var parameters = new DynamicParameters();

            if (!request.ShowHidden)
            {
                wheres.Add("\"Status\" <> @deletedStatus");
                parameters.Add("@deletedStatus", ClientApplicationStatus.Deleted);
            }

            // A null or empty device means no device filter, so builds of all devices are listed.
            if (!string.IsNullOrEmpty(request.Device))
            {
                wheres.Add("\"Device\" = @device");
                parameters.Add("@device", request.Device);
            }

            var where = wheres.FastAny()
                ? "WHERE " + string.Join(" AND ", wheres)
                : string.Empty;

            using (var connection = GetConnection())
            {
                // Only the prebuilt WHERE fragment is interpolated, and the values travel as
                // parameters. Dapper buffers results by default, so they stay readable after the
                // connection is disposed.
                return connection.Query<ClientApplication>($"SELECT \"Id\", \"Device\", \"BundleIdentifier\", \"BundleVersion\", \"Description\", \"IpaFileId\", \"Status\", \"ReleaseDate\", \"UploadedAt\" FROM public.\"ClientApplications\" {where} ORDER BY \"ReleaseDate\" DESC", parameters);
            }
        }

        public bool Create(ClientApplication clientApplication)
        {
            using (var connection = GetConnection())
            {
                // Demoting the device's current Actual build before the insert leaves the new row
                // as the only Actual one for that device.
                if (clientApplication.Status == ClientApplicationStatus.Actual)
                {
                    ResetActual(connection, clientApplication.Device);
                }

                // The new id comes from RETURNING; Id is then written back onto the passed object.
                var sql = "INSERT INTO public.\"ClientApplications\" (\"Device\", \"BundleIdentifier\", \"BundleVersion\", \"Description\", \"IpaFileId\", \"Status\", \"ReleaseDate\", \"UploadedAt\") VALUES (@device, @bundleIdentifier, @bundleVersion, @description, @ipaFileId, @status, @releaseDate, @uploadedAt) RETURNING \"Id\";";
                // UploadedAt is set from the server clock in UTC, not from the passed object.
                var clientApplicationId = connection.ExecuteScalar<int>(sql, new {
                    device = clientApplication.Device,
                    bundleIdentifier = clientApplication.BundleIdentifier,
                    bundleVersion = clientApplication.BundleVersion,
                    description = clientApplication.Description,
                    ipaFileId = clientApplication.IpaFileId,
                    status = clientApplication.Status,
                    releaseDate = clientApplication.ReleaseDate,
                    uploadedAt = DateTime.UtcNow
                });

                clientApplication.Id = clientApplicationId;

                return clientApplicationId > 0;
            }
        }

        public bool Update(ClientApplication clientApplication)
        {
            using (var connection = GetConnection())
            {
                // If this row was already Actual, ResetActual demotes it too. The UPDATE below
                // then writes Actual back, so the device still ends with one Actual row.
                if (clientApplication.Status == ClientApplicationStatus.Actual)
                {
                    ResetActual(connection, clientApplication.Device);
                }

                // UploadedAt is absent from the SET list, so the original upload time is kept.
                var sql = "UPDATE public.\"ClientApplications\" SET \"Device\" = @device, \"BundleIdentifier\" = @bundleIdentifier, \"BundleVersion\" = @bundleVersion, \"Description\" = @description, \"IpaFileId\" = @ipaFileId, \"Status\" = @status, \"ReleaseDate\" = @releaseDate WHERE \"Id\" = @id";
                // The method returns false when no row has that id.
                return connection.Execute(
                    sql,
                    new
                    {
                        id = clientApplication.Id,
                        device = clientApplication.Device,
                        bundleIdentifier = clientApplication.BundleIdentifier,
                        bundleVersion = clientApplication.BundleVersion,
                        description = clientApplication.Description,
                        ipaFileId = clientApplication.IpaFileId,
                        status = clientApplication.Status,
                        releaseDate = clientApplication.ReleaseDate,
                    }) > 0;
            }
        }

        public bool Delete(int id)
        {
            using (var connection = GetConnection())
            {
                // The row is kept and only marked Deleted, so Get still returns it and List shows
                // it again when ShowHidden is set.
                return connection.Execute(
                    "UPDATE public.\"ClientApplications\" SET \"Status\" = @status WHERE \"Id\" = @id",
                    new
                    {
                        id,
                        status = ClientApplicationStatus.Deleted
                    }) > 0;
            }
        }

        static void ResetActual(IDbConnection connection, string device)
        {
            // Only the device's rows in Actual status are moved to Active; rows in other statuses
            // stay as they are.
            connection.Execute("UPDATE public.\"ClientApplications\" SET \"Status\" = @activeStatus WHERE \"Device\" = @device AND \"Status\" = @actualStatus", new
            {
                device = device,
                activeStatus = ClientApplicationStatus.Active,
                actualStatus = ClientApplicationStatus.Actual
            });
        }
    }
}
