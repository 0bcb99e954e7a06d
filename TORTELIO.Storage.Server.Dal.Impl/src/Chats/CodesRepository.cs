/*
 * Stores check codes per device and login in the CheckCodes table, and reads back the newest one
 * that is still inside a one-day window.
 */
using System;
using System.Linq;
using Dapper;
using TORTELIO.Storage.Server.Contracts.Chat.Repositories;

namespace TORTELIO.Storage.Server.Dal.Impl.Chats
{
	public sealed class CodesRepository :  RepositoryBase,  ICodesRepository
	{
		public CodesRepository() : base(ConstsRepositories.R7StorageServerConnection)
		{
		}

		public void Save(string deviceId, string login, string code)
		{
			var insertSql = @"INSERT INTO [dbo].[CheckCodes]
           ([DeviceUid],[login],[Code]
           ) VALUES(@deviceId,@login,@code)";
			using (var db  = GetConnection())
			{
				var parameters = new DynamicParameters();
				parameters.Add("@deviceId", deviceId);
				parameters.Add("@login", login);
				parameters.Add("@code", code);
				db.Execute(insertSql, parameters);
			}
		}
		public string Get(string deviceId,string login)
		{
			// Rows whose Timestamp is older than one day before the current UTC time are ignored.
			// Ordering by id desc makes the newest matching code win, and FirstOrDefault yields
			// null when none match.
			string getQuery = $@"SELECT  [Code] FROM [dbo].[CheckCodes] with(nolock) 
						   where [DeviceUid]=@deviceId and [login]=@login and Timestamp>@date order by id desc";
			using (var db = GetConnection())
			{
				
				var parameters = new DynamicParameters();
				parameters.Add("@deviceId", deviceId);
				parameters.Add("@login", login);
				parameters.Add("@date", DateTime.UtcNow.AddDays(-1));
				return db.Query<string>(getQuery, parameters ).FirstOrDefault();
			}

		}
	}


}
