/*
 * Keeps JSON settings per user and device in the DeviceSettings table; Save writes by the UserId
 * and DeviceId pair, while Get looks up by DeviceId alone.
 */
using System.Linq;

using Dapper;

using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Dal.Settings;
using TORTELIO.Storage.Server.Dal.Settings.Entities;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Settings
{
    public sealed class DeviceSettingsRepository : RepositoryBase, IDeviceSettingsRepository
    {
        public DeviceSettingsRepository (IConnectionProvider connectionProvider) : base (connectionProvider,
            ConstsRepositories.R7StorageServerConnection)
        {
        }

        public DeviceSetting Get (long deviceId)
        {
            using var connection = GetConnection ();
            var sql =
                "SELECT \"Id\" ,\"DeviceId\" ,\"UserId\" ,\"Json\" ,\"Timestamp\"  FROM public.\"DeviceSettings\"   where \"DeviceId\"=:deviceId";
            // Only DeviceId filters here, so if rows for the same device exist under different
            // users, FirstOrDefault returns whichever row the database yields first. It gives null
            // when there are none.
            return connection.Query<DeviceSetting> (sql, new {deviceId}).FirstOrDefault ();
        }

        public DeviceSetting Save (DeviceSetting settings)
        {
            using var connection = GetConnection ();
            // The insert happens only when no row matches both UserId and DeviceId, then the
            // update sets Json on that pair. A first save inserts the row, and later saves
            // overwrite it.
            var sql =
                "INSERT INTO public.\"DeviceSettings\"(\"UserId\",\"DeviceId\",\"Json\")  SELECT :UserId,:DeviceId,:Json WHERE NOT EXISTS(SELECT \"Id\" FROM public.\"DeviceSettings\"   WHERE \"UserId\"=:UserId AND \"DeviceId\"=:DeviceId);  UPDATE public.\"DeviceSettings\" SET \"Json\"=:Json WHERE \"UserId\"=:UserId AND \"DeviceId\"=:DeviceId;";
            connection.Execute (sql, new {settings.DeviceId, settings.UserId, settings.Json});
            // Returns the caller's object unchanged; Id and Timestamp are not filled in.
            return settings;
        }
    }
}
