/*
 * Stores verification codes per device and login in the CheckCodes table and reads them back. Save
 * inserts a row. Get returns the code from the highest-id row for that pair whose Timestamp falls
 * within the last 24 hours. Each call opens its own connection through RepositoryBase and disposes
 * it when done.
 */
using System;
using System.Data;
using System.Linq;
using Dapper;
using TORTELIO.Storage.Server.Contracts.Chat.Repositories;
using TORTELIO.Storage.Server.Dal;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Chats
{
    public sealed class CodesRepository : RepositoryBase, ICodesRepository
    {
        public CodesRepository(IConnectionProvider connectionProvider) : base(connectionProvider,
            ConstsRepositories.R7StorageServerConnection)
        {
        }

        public void Save(string deviceId, string login, string code)
        {
            // Only the device, login and code are written; this statement does not set the
            // Timestamp and id columns that Get filters and sorts on.
            const string sql = "INSERT INTO public.\"CheckCodes\" (\"DeviceUid\",\"Login\",\"Code\") VALUES(:deviceId,:login,:code)";
            using (var connection = GetConnection())
            {
                var dynamicParameters = new DynamicParameters();
                dynamicParameters.Add("deviceId", deviceId);
                dynamicParameters.Add("login", login);
                dynamicParameters.Add("code", code);
                connection.Execute(sql, dynamicParameters, commandType: CommandType.Text);
            }
        }

        public string Get(string deviceId, string login)
        {
            // Rows older than the cutoff are ignored. Sorting by id descending makes
            // FirstOrDefault take the highest-id match, and null is returned when nothing matches.
            const string sql =
                "SELECT  \"Code\" FROM public.\"CheckCodes\"    where \"DeviceUid\"=:deviceId and \"Login\"=:login and \"Timestamp\">:date order by \"id\" desc";
            using (var connection = GetConnection())
            {
                var dynamicParameters = new DynamicParameters();
                dynamicParameters.Add("deviceId", deviceId);
                dynamicParameters.Add("login", login);
                // The cutoff is computed in UTC on the application side, so at 12:00 UTC only rows
                // stamped after 12:00 UTC the previous day qualify.
                dynamicParameters.Add("date", DateTime.UtcNow.AddDays(-1));
                return connection.Query<string>(sql, dynamicParameters, commandType: CommandType.Text)
                    .FirstOrDefault();
            }
        }
    }
}
