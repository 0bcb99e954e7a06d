/*
 * Keeps confirmation requests in the ConfirmRequests table. Each row is identified by a NameKey
 * together with a HashKey or a UserId, and carries a Value, an optional Expired time and a
 * CustomerId. Rows are added with a UTC creation time and read back, in most lookups, through an
 * expiry filter. A row whose Expired is null never expires; any other row counts as live only
 * while Expired is later than the database's UTC time. Rows are removed directly through Clear, or
 * by GetAndDelete once a live request is consumed, and each method uses its own connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Contracts.Chat.Entities;
using TORTELIO.Storage.Server.Contracts.Chat.Repositories;
using TORTELIO.Storage.Server.Contracts.Chat.V2;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts.Messages;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Users;

namespace TORTELIO.Storage.Server.Dal.Impl.Chats
{
	public sealed class ConfirmRequestsRepository : RepositoryBase, IConfirmRequestsRepository
	{
		public ConfirmRequestsRepository() : base(ConstsRepositories.R7StorageServerConnection)
		{
		}

		public void Add(ConfirmRequestsAdd value)
		{
			using (IDbConnection db = GetConnection())
			{
				// Created is always set from DateTime.UtcNow on this side; the other columns are
				// taken from value as given.
				string sql = $@"INSERT INTO [dbo].[ConfirmRequests] ([Created], [UserId], [NameKey], [HashKey], [Value],  [Expired],[CustomerId]) 
                      VALUES (@Created, @UserId, @NameKey, @HashKey, @Value, @Expired, @CustomerId) ";

				db.Execute(sql, new
				{
					Created = DateTime.UtcNow,
					UserId = value.UserId,
					NameKey = value.NameKey,
					HashKey = value.HashKey,
					Value = value.Value,
					Expired = value.Expired,
					CustomerId = value.CustomerId
				});
			}
		}

		public void Clear( ConfirmRequestClear value)
		{
			using (IDbConnection db = GetConnection())
			{
				// Removes every request with this NameKey for the user, whether expired or not.
				const string sql = "" +
								   "\n                        DELETE [dbo].[ConfirmRequests]\n" +
								   "                        WHERE [NameKey] = @NameKey \n" +
								   "                          AND [UserId] = @UserId\n                        ";

				db.Execute(sql, new { value.NameKey, value.UserId });
			}
		}

		public void Clear(string nameKey, string hashKey)
		{
			using (IDbConnection db = GetConnection())
			{
				// Removes every row with this NameKey and HashKey pair, whatever its UserId or
				// expiry.
				const string sql = "" +
								   "\n                        DELETE [dbo].[ConfirmRequests]\n" +
								   "                        WHERE [NameKey] = @NameKey \n" +
								   "                          AND [HashKey] = @HashKey\n                        ";
				db.Execute(sql, new { nameKey, hashKey });
			}
		}

		public IEnumerable<NotApproved> Get(long? userId)
		{
			// A null user yields an empty list without touching the database.
			if(userId == null)
				return new List<NotApproved>();
			return Get(new[] { userId.Value });
		}

		public IEnumerable<NotApproved> Get(IEnumerable<long> userIds)
		{
			// Null or empty input returns early, so no empty table-valued parameter is ever sent.
			if (userIds == null)
				return new List<NotApproved>();
			if (!userIds.Any())
				return new List<NotApproved>();

			// Ids are sent to SQL Server as a table-valued parameter of type
			// [dbo].[BigintIdsTable], with each row holding one Id column.
			var ids = userIds.Select(x => new { Id = x }).ToDataTable().AsTableValuedParameter("[dbo].[BigintIdsTable]");
			using (IDbConnection db = GetConnection())
			{
				// Reset-password and undo-email-change requests are left out, and so are expired
				// ones. NameKey is returned as Type, and DISTINCT collapses repeated user, type
				// and value rows.
				const string sql = 				@"SELECT DISTINCT [UserId], t.[NameKey] Type, t.[Value]
							FROM [dbo].[ConfirmRequests] t WITH(NOLOCK)
							WHERE [UserId] IN (SELECT [Id] FROM @IdsTable)
							  AND [NameKey] NOT IN(@ResetPasword, @UndoChangeEmail)
							  AND ([Expired] IS NULL OR [Expired] > GETUTCDATE() )";

				return db.Query<NotApproved>(sql, new
				{
					IdsTable = ids,
					ResetPasword = ConfirmRequestKeyEnum.ResetPasword.ToString(),
					UndoChangeEmail = ConfirmRequestKeyEnum.UndoChangeEmail.ToString()
				});
			}
		}

		public ConfirmRequestEntity Get(string nameKey, string hashKey, bool withExpired = false)
		{

			using (IDbConnection db = GetConnection())
			{
				// The expiry filter is appended only when withExpired is false. The base text ends
				// with a space, so the appended AND clause stays separate.
				string sql = "" +
							 "SELECT top 1 [UserId],[Value],[Expired],[CustomerId],[HashKey] FROM [dbo].[ConfirmRequests]   WITH(NOLOCK)\n" +
							 "                      WHERE [NameKey] = @NameKey \n" +
							 "                        AND [HashKey] = @HashKey ";
				//if limit withExpired
				if (!withExpired)
					sql += "AND ([Expired] IS NULL OR [Expired] > GETUTCDATE() )";

				return db.Query<ConfirmRequestEntity>(sql, new { nameKey, hashKey }).FirstOrDefault();
			}
		}
		public ConfirmRequestEntity Get(string nameKey, long userId)
		{

			using (IDbConnection db = GetConnection())
			{
				// Takes the newest live request by Created for this user and NameKey, and returns
				// its HashKey under the Value property.
				string sql = "" +
					"SELECT top 1 [UserId],[HashKey] as Value FROM [dbo].[ConfirmRequests]   WITH(NOLOCK)\n" +
					"                      WHERE [NameKey] = @NameKey \n" +
					"                        AND [UserId] = @UserId \n" +
					"                        AND ([Expired] IS NULL OR [Expired] > GETUTCDATE())\n" +
					"						ORDER BY Created DESC";


				return db.Query<ConfirmRequestEntity>(sql, new { nameKey, userId }).FirstOrDefault();
			}
		}

		public IEnumerable<ConfirmRequestEntity> Get(string nameKey, int customerId)
		{
			// Unlike the other lookups, this one ignores Expired, so expired rows for the customer
			// are returned too. ToList reads them while the connection is still open.
			string sql = @"SELECT [UserId], [NameKey], [HashKey], [Value],  [Expired], [CustomerId] FROM [dbo].[ConfirmRequests] with(nolock) WHERE [NameKey] =  @nameKey AND [CustomerId] = @customerId";
			using (IDbConnection db = GetConnection())
			{
				return db.Query<ConfirmRequestEntity>(sql, new {	nameKey, customerId} ).ToList();
			}
		}

		public IEnumerable<ConfirmRequestEntity> GetAll(string nameKey, string hashKey)
		{
			using (IDbConnection db = GetConnection())
			{
				string sql = @"SELECT [UserId],[Value] FROM [dbo].[ConfirmRequests]   WITH(NOLOCK)
                      WHERE [NameKey] = @NameKey 
                        AND [HashKey] = @HashKey 
						AND ([Expired] IS NULL OR [Expired] > GETUTCDATE() )";

				return db.Query<ConfirmRequestEntity>(sql, new {  nameKey, hashKey });
			}
		}

		public ConfirmRequestEntity GetAndDelete(string nameKey, string hashKey)
		{
			using (IDbConnection db = GetConnection())
			{
				string sql = @"SELECT top 1 [UserId],[Value] FROM [dbo].[ConfirmRequests]   WITH(NOLOCK)
                      WHERE [NameKey] = @NameKey 
                        AND [HashKey] = @HashKey 
                        AND ([Expired] IS NULL OR [Expired] > GETUTCDATE() )";
				// A delete happens only when a live row with a non-null Value is found, and it
				// then removes all rows for the NameKey and HashKey pair, expired ones included. A
				// live row with a null Value is returned but kept.
				ConfirmRequestEntity item = db.Query<ConfirmRequestEntity>(sql, new { nameKey, hashKey }).FirstOrDefault();
				if (item?.Value != null)
				{
					const string deletesql = @"
                        DELETE [dbo].[ConfirmRequests]
                        WHERE [NameKey] = @NameKey
                          AND [HashKey] = @HashKey
                        ";
					db.Execute(deletesql, new { nameKey, hashKey });
				}
				if (item == null)
					return null;
				var result = new ConfirmRequestEntity
				{
					UserId = item.UserId,
					Value = item.Value
				};
				return result;
			}
		}
		/// <summary>
		/// Follows the same read-then-delete flow as the HashKey overload, but is keyed by user,
		/// and the returned copy also carries Expired.
		/// </summary>
		public ConfirmRequestEntity GetAndDelete(string nameKey, long userId)
		{
			using (IDbConnection db = GetConnection())
			{
				string sql = @"SELECT top 1 [UserId],[Value],[Expired] FROM [dbo].[ConfirmRequests]   WITH(NOLOCK)
                      WHERE [NameKey] = @NameKey 
                        AND [UserId] = @UserId 
                        AND ([Expired] IS NULL OR [Expired] > GETUTCDATE() )";
			
			 ConfirmRequestEntity item=db.Query<ConfirmRequestEntity>(sql, new { nameKey, userId }).FirstOrDefault();
			if (item?.Value != null)
			{
				const string deletesql = @"
                        DELETE [dbo].[ConfirmRequests]
                        WHERE [NameKey] = @NameKey
                          AND [UserId] = @UserId";
				db.Execute(deletesql, new { nameKey, userId });
			}
			if (item == null)
				return null;
			var result = new ConfirmRequestEntity
			{
				UserId = item.UserId,
				Value = item.Value,
				Expired=item.Expired
			};
			return result;
		}
		}

		public void Update(ConfirmRequestEntity entity)
		{
			// Matches on HashKey alone, so every row with that HashKey changes whatever its
			// NameKey or UserId. Only Value and Expired are written.
			string sql = @"UPDATE [dbo].[ConfirmRequests] SET [Value] = @Value, [Expired] = @Expired WHERE [HashKey] = @HashKey";
			using (IDbConnection db = GetConnection())
				db.Query(sql, new
				{
					entity.Value,
					entity.Expired,
					entity.HashKey
				},
					commandType: CommandType.Text);
		}

	}
}
