/*
 * Reads and writes device rows in dbo.Devices through Dapper, opening a connection from
 * GetConnection for each call and disposing it when the call returns. The lookups share one column
 * list, SelectQuery, and each appends its own WHERE clause. Save inserts or updates a row and
 * writes the resulting Id back onto the Device it was given. The other methods change status or
 * push token on rows chosen by Id, DeviceUid or token. No method wraps its statements in a
 * transaction.
 */
namespace TORTELIO.Storage.Server.Dal.Impl.Auth
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;

    using Dapper;
    using TORTELIO.Storage.Server.Dal.Auth;
    using TORTELIO.Storage.Server.Contracts.Models;
    using TORTELIO.Storage.Server.Contracts.V2;

    public class DeviceRepository : RepositoryBase, IDeviceRepository
    {

        /// <summary>
        /// Shared column list with no WHERE clause. The nolock hint lets reads see rows that
        /// another transaction has not yet committed.
        /// </summary>
        private static string SelectQuery = @"SELECT [Id]
				  ,[UserId]
				  ,[Status]
				  ,[Type]
				  ,[DeviceUid]
				  ,[DevicePushToken],[PasswordHash]
				  ,[Description]
				  ,[ClientVersion]
				  ,[DeviceModel]
				  ,[OsVersion]
				  ,[CreatedAt]
			  FROM [dbo].[Devices] d with(nolock)";

        public DeviceRepository() : base(ConstsRepositories.R7StorageServerConnection) { }

        /// <summary>
        /// Returns true when a row with that Id was removed, false when none matched.
        /// </summary>
        public bool Delete(long id)
        {
            using (var con = GetConnection())
                return con.Execute("DELETE FROM [dbo].[Devices] WHERE [Id] = @id", new { id }) > 0;
        }

        public Device Get(long id)
        {
            string selectQuery = SelectQuery + " WHERE Id = @Id";
            using (var con = GetConnection())
                return con.Query<Device>(selectQuery, new { Id = id }, commandType: CommandType.Text).FirstOrDefault();
        }

        /// <summary>
        /// Narrows the lookup to one user's row, since Save keeps DeviceUid unique only per UserId.
        /// </summary>
        public Device Get(string deviceUid, long userId)
        {
            string selectQuery = SelectQuery + " WHERE DeviceUid = @deviceUid AND [UserId]=@userId";
            using (var con = GetConnection())
                return con.Query<Device>(selectQuery, new { deviceUid, userId }, commandType: CommandType.Text).FirstOrDefault();
        }

        /// <summary>
        /// Matches the DeviceUid across all users and has no ORDER BY, so when several users hold
        /// the uid, the row returned is whichever the server yields first; null when none match.
        /// </summary>
        public Device Get(string deviceUid)
        {
            var selectQuery = SelectQuery + " WHERE [DeviceUid] = @deviceUid";
            using (var con = GetConnection())
                return con.Query<Device> (selectQuery, new { deviceUid }, commandType: CommandType.Text).FirstOrDefault();
        }

        public List<Device> GetDevices(long userId)
        {
            var selectQuery = SelectQuery + " WHERE [UserId]=@userId";
            using (var con = GetConnection())
                return con.Query<Device>(selectQuery, new { userId }, commandType: CommandType.Text).ToList();
        }

        public Device Save(Device device)
        {
            // The insert runs only when no row exists for this UserId and DeviceUid, and the
            // trailing SELECT returns that pair's Id either way. Example: saving Id 0, UserId 5,
            // uid "abc" when that pair already has Id 12 inserts nothing, leaves the stored
            // columns unchanged and yields 12.
            var sql = @"INSERT INTO [dbo].[Devices]
				   ([UserId]
				   ,[Status]
				   ,[Type]
				   ,[DeviceUid],[PasswordHash]
				   ,[DevicePushToken]
				   ,[Description]
				   ,[ClientVersion]
				   ,[DeviceModel]
				   ,[OsVersion])
			 SELECT
				   @UserId
				   ,@Status
				   ,@Type
				   ,@DeviceUid,@PasswordHash
				   ,@DevicePushToken
				   ,@Description
				   ,@ClientVersion
				   ,@DeviceModel
				   ,@OsVersion
					WHERE  NOT EXISTS(SELECT TOP 1 1 FROM  dbo.[Devices] with(nolock) where [UserId]=@UserId AND [DeviceUid]=@DeviceUid)
					SELECT TOP 1 [Id] FROM  dbo.[Devices] with(nolock) where [UserId]=@UserId AND [DeviceUid]=@DeviceUid";

            // A positive Id switches to an update by Id, which may also change UserId and
            // DeviceUid. SELECT @Id echoes the passed Id even when no row matched.
            if (device.Id > 0) {
                sql = @"UPDATE [dbo].[Devices]
							   SET [UserId] = @UserId
								  ,[Status] = @Status
								  ,[Type] = @Type
								  ,[PasswordHash]=@PasswordHash
								  ,[DeviceUid] = @DeviceUid
								  ,[DevicePushToken] = @DevicePushToken
								  ,[Description] = @Description
								  ,[ClientVersion] = @ClientVersion
								  ,[DeviceModel] = @DeviceModel
								  ,[OsVersion] = @OsVersion
							 WHERE [Id]=@id
							SELECT @Id";
            }

            // Type and Status are sent as integers, and a null ClientVersion is stored as an empty
            // string. The scalar from whichever statement ran becomes device.Id.
            using (var con = GetConnection())
                device.Id = con.ExecuteScalar<int>(sql, new { device.UserId, device.DeviceUid, device.DevicePushToken, device.PasswordHash, Type = (int)device.Type, device.Description, ClientVersion = device.ClientVersion ?? string.Empty, device.DeviceModel, Status = (int)device.Status, device.OsVersion, device.Id }, commandType: CommandType.Text);

            return device;
        }

        public void ResetPushId(IEnumerable<int> deviceIds)
        {
            var sql = "UPDATE [dbo].[Devices] SET [DevicePushToken] = null  WHERE  [Id] IN @ids";
            using (IDbConnection con = GetConnection())
                con.Query(sql, new { ids = deviceIds }, commandType: CommandType.Text);

        }

        /// <summary>
        /// The tokens are de-duplicated and passed as a [dbo].[ListOfStrings] table-valued
        /// parameter. They are matched against DevicePushToken, not Id, so every device holding
        /// one, under any user, loses it.
        /// </summary>
        public void ClearPushId(IEnumerable<string> deviceIds)
        {
            var ids = deviceIds.Select(x => new { id = x }).Distinct().ToDataTable().AsTableValuedParameter("[dbo].[ListOfStrings]");
            var sql = "UPDATE [dbo].[Devices] SET [DevicePushToken] = null  WHERE  [DevicePushToken] IN (SELECT id FROM @ids)";
            using (IDbConnection con = GetConnection())
                con.Query(sql, new { ids }, commandType: CommandType.Text);
        }

        /// <summary>
        /// Only Active rows with the same DeviceUid under other users become Inactive; the device's
        /// own user's rows are untouched.
        /// </summary>
        public void MarkOtherDevicesAsInactive(Device device)
        {
            var sql = "UPDATE [dbo].[Devices] SET [Status] = @status WHERE [DeviceUid] = @deviceUid AND [UserId] <> @userId AND [Status] = @currentStatus";
            using (IDbConnection con = GetConnection())
                con.Query(sql, new { status = DeviceStatus.Inactive, device.DeviceUid, device.UserId, currentStatus = DeviceStatus.Active }, commandType: CommandType.Text);
        }

        /// <summary>
        /// The LockedByUser status is formatted into the SQL text as an integer, while Dapper
        /// expands the ids into an IN list; UnBlock does the same with Active.
        /// </summary>
        public void Block(IEnumerable<long> deviceIds)
        {
            string sql = string.Format(@"UPDATE dbo.[Devices] WITH(ROWLOCK) SET [Status]={0} WHERE [Id] in @ids
                 SELECT @@ROWCOUNT as cnt", (int)DeviceStatus.LockedByUser);
            using (IDbConnection con = GetConnection())
                con.Query(sql, new { ids = deviceIds }, commandType: CommandType.Text);
        }

        /// <summary>
        /// The first update sets Status 0 on rows with this DeviceUid and push token other than
        /// withoutDeviceId. The second clears that token from rows under any other DeviceUid, so
        /// the token remains only on this uid's rows.
        /// </summary>
        public void Deactivate(DeactivateRequest device, long withoutDeviceId)
        {
            var sql = @"UPDATE dbo.[Devices] SET [Status] = 0
                   WHERE [DeviceUid] = @deviceId and [Id] <> @Id and [DevicePushToken]=@pushId 
				 UPDATE dbo.[Devices] SET [DevicePushToken] = NULL 
					WHERE [DeviceUid] <> @deviceId and [DevicePushToken] = @pushId
                 SELECT @@ROWCOUNT as cnt";

            using (IDbConnection con = GetConnection())
                con.Query(sql, new { Id = withoutDeviceId, deviceId = device.DeviceId, pushId = device.PushId }, commandType: CommandType.Text);
        }
        public void UnBlock(IEnumerable<long> deviceIds)
        {
            string sql = string.Format(@"UPDATE dbo.[Devices] WITH(ROWLOCK) 
							SET [Status]={0}
							WHERE [Id] in @ids 
							SELECT @@ROWCOUNT as cnt ", (int)DeviceStatus.Active);
            using (IDbConnection con = GetConnection())
                con.Query(sql, new { ids = deviceIds }, commandType: CommandType.Text);
        }

        /// <summary>
        /// A missing Id changes nothing and raises no error.
        /// </summary>
        public void UpdatePushId(long deviceId, string pushId)
        {
            var sql = "UPDATE [dbo].[Devices] SET [DevicePushToken] = @PushId WHERE [Id]=@Id";
            using (IDbConnection con = GetConnection())
                con.Query(sql, new { Id = deviceId, PushId = pushId }, commandType: CommandType.Text);
        }
    }
}
