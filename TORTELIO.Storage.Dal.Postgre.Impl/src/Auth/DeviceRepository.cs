/*
 * Reads and writes device rows in the PostgreSQL table public."Devices" with Dapper. Every call
 * opens its own connection from the inherited GetConnection and disposes it before returning.
 * Lookups select a fixed column list whose names Dapper maps onto Device properties, and they
 * return null when no row matches. Save inserts or updates a device and writes the row's Id back
 * into the passed object, while the other methods change status or push token for several rows at
 * once. Id lists in ResetPushId, Block and UnBlock are joined into the SQL text as numbers; the
 * other statements use colon-prefixed named parameters.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Contracts.V2;
using TORTELIO.Storage.Server.Dal.Auth;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Auth
{
    public class DeviceRepository : RepositoryBase, IDeviceRepository
    {
        public DeviceRepository(IConnectionProvider connectionProvider)
            : base(connectionProvider, Server.Dal.ConstsRepositories.R7StorageServerConnection)
        {
        }

        /// <summary>
        /// Column list shared by the lookups that append their own WHERE clause; each column name
        /// must match a Device property for Dapper to fill it.
        /// </summary>
        private const string SelectQuery =
            "SELECT \"Id\",\"UserId\",\"Status\",\"Type\",\"DeviceUid\",\"DevicePushToken\",\"PasswordHash\",\"Description\",\"ClientVersion\",\"DeviceModel\",\"OsVersion\",\"CreatedAt\" FROM public.\"Devices\" AS d ";

        /// <summary>
        /// Uses the same columns as SelectQuery, written out in full; LIMIT 1 with
        /// QueryFirstOrDefault gives the row with this Id, or null when there is none.
        /// </summary>
        public Device Get(long id)
        {
            using var cnn = GetConnection();
            const string sql = "SELECT \"Id\",\"UserId\",\"Status\",\"Type\",\"DeviceUid\",\"DevicePushToken\",\"PasswordHash\",\"Description\",\"ClientVersion\",\"DeviceModel\",\"OsVersion\",\"CreatedAt\" FROM public.\"Devices\" AS d " +
                              " WHERE \"Id\" = :Id" +
                              " LIMIT 1";

            var parameters = new DynamicParameters();
            parameters.Add("Id", id);
            return cnn.QueryFirstOrDefault<Device>(sql, parameters);
        }

        public Device Get(string deviceUid, long userId)
        {
            using var cnn = GetConnection();
            const string sql = SelectQuery +
                              " WHERE \"DeviceUid\" = :deviceUid" +
                              " AND \"UserId\" = :userId" +
                              " LIMIT 1";

            var parameters = new DynamicParameters();
            parameters.Add("deviceUid", deviceUid);
            parameters.Add("userId", userId);
            return cnn.QueryFirstOrDefault<Device>(sql, parameters);
        }


        /// <summary>
        /// Matches DeviceUid alone, so when several users have rows with this identifier, LIMIT 1
        /// without ORDER BY returns any one of them.
        /// </summary>
        public Device Get(string deviceUid)
        {
            using var cnn = GetConnection();
            const string sql = SelectQuery +
                              " WHERE \"DeviceUid\" = :deviceUid" +
                              " LIMIT 1";

            var parameters = new DynamicParameters();
            parameters.Add("deviceUid", deviceUid);
            return cnn.QueryFirstOrDefault<Device>(sql, parameters);
        }

        /// <summary>
        /// Returns all of the user's devices; an unknown user gives an empty list rather than null.
        /// </summary>
        public List<Device> GetDevices(long userId)
        {
            using var cnn = GetConnection();
            const string sql = SelectQuery +
                              " WHERE \"UserId\" = :userId";

            var parameters = new DynamicParameters();
            parameters.Add("userId", userId);
            return cnn.Query<Device>(sql, parameters).ToList();
        }

        public bool Delete(long id)
        {
            using var cnn = GetConnection();
            return cnn.Execute("DELETE FROM public.\"Devices\" WHERE \"Id\" = :id", new { id }) > 0;
        }

        /// <summary>
        /// The statement is chosen by device.Id: above zero it updates that row; otherwise it runs
        /// an INSERT guarded by NOT EXISTS on the (UserId, DeviceUid) pair, followed by a SELECT of
        /// that pair's Id.
        /// </summary>
        public Device Save(Device device)
        {
            // When a row with the same UserId and DeviceUid exists, the INSERT adds nothing and
            // the SELECT returns the existing Id, so the caller gets that Id while the stored
            // fields stay as they were. For example, saving user 5 with uid "a" twice yields one
            // row and the same Id both times.
            var sql = "INSERT INTO  public.\"Devices\"(\"UserId\",\"Status\",\"Type\",\"DeviceUid\",\"PasswordHash\",\"DevicePushToken\",\"Description\",\"ClientVersion\",\"DeviceModel\",\"OsVersion\") SELECT :UserId,:Status,:Type,:DeviceUid,:PasswordHash,:DevicePushToken,:Description,:ClientVersion,:DeviceModel,:OsVersion " +
                      " WHERE " +
                      " NOT EXISTS(SELECT \"Id\" FROM  public.\"Devices\"  " +
                      " where \"UserId\"=:UserId AND \"DeviceUid\"=:DeviceUid); " +
                      " SELECT  \"Id\" FROM  public.\"Devices\"  WHERE \"UserId\"=:UserId AND \"DeviceUid\"=:DeviceUid  LIMIT(1)";

            if (device.Id > 0)
            {
                sql = "UPDATE public.\"Devices\"" +
                      "SET \"UserId\" = :UserId," +
                      "\"Status\" = :Status," +
                      "\"Type\" = :Type, " +
                      "\"PasswordHash\"=:PasswordHash," +
                      "\"DeviceUid\" = :DeviceUid," +
                      "\"DevicePushToken\" = :DevicePushToken, " +
                      "\"Description\" = :Description," +
                      "\"ClientVersion\" = :ClientVersion," +
                      "\"DeviceModel\" = :DeviceModel," +
                      "\"OsVersion\" = :OsVersion " +
                      " WHERE \"Id\"=:id";
            }

            using (var cnn = GetConnection())
            {
                // ExecuteScalar returns the first column of the first row: the Id from the
                // trailing SELECT on insert, or 0 for the UPDATE, which returns no rows. Enums are
                // cast to int, and a null ClientVersion is stored as an empty string.
                var id = cnn.ExecuteScalar<int>(sql,
                    new
                    {
                        device.UserId,
                        device.DeviceUid,
                        device.DevicePushToken,
                        device.PasswordHash,
                        Type = (int) device.Type,
                        device.Description,
                        ClientVersion = device.ClientVersion ?? string.Empty,
                        device.DeviceModel,
                        Status = (int) device.Status,
                        device.OsVersion,
                        Id = device.Id
                    });
                // Only a new device (Id 0) takes the returned Id, so the 0 from an UPDATE never
                // overwrites an existing Id.
                if (device.Id == 0)
                {
                    device.Id = id;
                }
            }

            return device;
        }

        /// <summary>
        /// Ids are written into the IN list as text, so [3, 7] becomes IN (3,7); every listed
        /// device loses its push token.
        /// </summary>
        public void ResetPushId(IEnumerable<int> deviceIds)
        {
            var query =
                "UPDATE public.\"Devices\" SET \"DevicePushToken\" = null " +
                " WHERE " +
                " \"Id\" IN (" + string.Join(",", deviceIds) + ")";
            using var cnn = GetConnection();
            cnn.Execute(query);
        }

        public void ClearPushId(IEnumerable<string> deviceIds)
        {
            // Duplicate tokens are removed before the list is sent as one array parameter.
            var ids = deviceIds.Distinct().ToArray();
            // unnest expands the array parameter into rows, so any device whose token is in the
            // array has it set to null, whatever user it belongs to.
            var query = "UPDATE public.\"Devices\" SET \"DevicePushToken\" = null " +
                        " WHERE " +
                        " \"DevicePushToken\" IN (SELECT id FROM unnest(:ids) AS t(id))";
            using var cnn = GetConnection();
            cnn.Execute(query, new {ids});
        }

        /// <summary>
        /// For this DeviceUid, switches the rows of every other user from Active to Inactive; the
        /// caller's own row and rows in any other status are left alone.
        /// </summary>
        public void MarkOtherDevicesAsInactive(Device device)
        {
            var query = "UPDATE public.\"Devices\" SET \"Status\" = :status " +
                        "WHERE \"DeviceUid\" = :deviceUid " +
                        "AND \"UserId\" <> :userId " +
                        "AND \"Status\" = :currentStatus";

            using var cnn = GetConnection();
            cnn.Execute(query, new {status = DeviceStatus.Inactive, deviceUid = device.DeviceUid, userId = device.UserId, currentStatus = DeviceStatus.Active});
        }


        public void Block(IEnumerable<long> deviceIds)
        {
            // The int value of LockedByUser is written into the SQL text, and every listed device
            // gets it.
            var query =
                $"UPDATE public.\"Devices\" SET \"Status\"={(int)DeviceStatus.LockedByUser} WHERE \"Id\" in({string.Join(",", deviceIds)})";
            using var cnn = GetConnection();
            cnn.Execute(query);
        }

        /// <summary>
        /// Does nothing when PushId is null or empty. Otherwise two statements run in one command.
        /// The first sets Status 0 on rows with this DeviceUid and push token, except the row whose
        /// Id is withoutDeviceId. The second clears the token from rows with a different DeviceUid.
        /// </summary>
        public void Deactivate(DeactivateRequest device, long withoutDeviceId)
        {
            if (!string.IsNullOrEmpty(device.PushId))
            {
                var query = "UPDATE public.\"Devices\" SET \"Status\" = 0 " +
                            "WHERE \"DeviceUid\" = :deviceId and \"Id\" <> :Id and \"DevicePushToken\"=:pushId;" +
                            "UPDATE public.\"Devices\" SET \"DevicePushToken\" = NULL " +
                            "WHERE \"DeviceUid\" <> :deviceId and \"DevicePushToken\" = :pushId;";

                using var cnn = GetConnection();
                cnn.Execute(query, new {Id = withoutDeviceId, deviceId = device.DeviceId, pushId = device.PushId});
            }
        }

        /// <summary>
        /// Sets every listed device to Active whatever its current status; for example, ids [4]
        /// give IN(4).
        /// </summary>
        public void UnBlock(IEnumerable<long> deviceIds)
        {
            const int status = (int) DeviceStatus.Active;
            var query =
                "UPDATE public.\"Devices\"" +
                $"SET \"Status\"={status} " +
                "WHERE \"Id\" in(" + string.Join(",", deviceIds) + ") ";
            using var cnn = GetConnection();
            cnn.Execute(query);
        }

        /// <summary>
        /// Replaces one device's token; a null pushId clears it, and an unknown Id changes no row
        /// and raises no error.
        /// </summary>
        public void UpdatePushId(long deviceId, string pushId)
        {
            var query =
                "UPDATE public.\"Devices\" " +
                "SET \"DevicePushToken\" =:PushId " +
                "WHERE \"Id\"=:Id";
            using var cnn = GetConnection();
            cnn.Execute(query, new {Id = deviceId, PushId = pushId});
        }
    }
}
