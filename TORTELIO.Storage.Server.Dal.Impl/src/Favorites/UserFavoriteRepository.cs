/*
 * Stores and reads a user's favorites as rows in UserFavorites, each row tying one entity id and
 * favorite type to one user. Every method opens its own connection from the base class and runs a
 * single Dapper statement, so no state is held between calls. Adds skip entries that already
 * exist, and deletes can be scoped by user, by type, or by both.
 */
using Dapper;
using TORTELIO.Storage.Server.Dal.Entities;
using TORTELIO.Storage.Server.Dal.Favorites;
using TORTELIO.Storage.Server.Common;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using TORTELIO.Storage.Server.Contracts.Helpers;

namespace TORTELIO.Storage.Server.Dal.Impl.Favorites
{
	public sealed class UserFavoriteRepository : RepositoryBase, IUserFavoriteRepository
	{
		public UserFavoriteRepository() : base(ConstsRepositories.R7StorageServerConnection)
		{
		}


		public void Add(long[] ids, long userId, FavoriteTypes type)
		{
			// The ids are passed as a table-valued parameter of the BigintIdsTable type, so the
			// whole batch goes to the server in one statement.
			var tableIds = ids.Select(x=> new { Id = x }).ToDataTable().AsTableValuedParameter("[dbo].[BigintIdsTable]");
			// The NOT EXISTS filter skips ids the user already has for this type, so calling Add
			// twice with the same ids does not create duplicate rows.
			const string sql =	"INSERT INTO [dbo].[UserFavorites]"
					+"\n\t\t\t\t\t\t   ([EntityId]\t"
					+"\n\t\t\t\t\t\t   ,[Type]"
					+"\n\t\t\t\t\t\t   ,[UserId])"
					+"\n\t\t\t\t\t SELECT"
					+"\n\t\t\t\t\t\t   id as [EntityId]"
					+"\n\t\t\t\t\t\t   ,@Type"
					+"\n\t\t\t\t\t\t   ,@UserId"
					+"\n\t\t\t\t\tFROM @entityIds e"
					+"\n\t\t\t\t\t\t   WHERE not Exists(SELECT TOP 1 1 FROM [dbo].[UserFavorites] uf with(nolock) WHERE uf.[EntityId]=e.Id AND uf.[Type]=@Type AND uf.[UserId]=@UserId);";

			using (var connection = GetConnection())
				connection.Execute(sql, new { entityIds = tableIds, type, UserId = userId }, commandType: CommandType.Text);
		}

		public void Remove(long[] ids, long userId, FavoriteTypes type)
		{
			// Returning early on an empty list keeps the statement from being built with an empty
			// "IN()", which is not valid SQL.
			if (!ids.FastAny())
			{
				return;
			}
			// The numeric ids are written straight into the statement text, so ids {3, 7} become
			// "IN(3,7)".
			string idsStr = string.Join(",", ids);
			var sql = "DELETE FROM [dbo].[UserFavorites] WHERE [EntityId] IN(" + idsStr + ") AND [Type]=@Type AND [UserId]=@UserId;";

			using (var connection = GetConnection())
				connection.Execute(sql, new { type, UserId = userId }, commandType: CommandType.Text);
		}
		/// <summary>
		/// With no user id, this removes the matching favorites from every user who has them.
		/// </summary>
		public void Remove(List<long> ids, FavoriteTypes type)
		{
			if (!ids.FastAny())
			{
				return;
			}
			string idsStr = string.Join(",", ids);
			var sql = "DELETE FROM [dbo].[UserFavorites] WHERE [EntityId] IN(" + idsStr + ") AND [Type]=@Type;";

			using (var connection = GetConnection())
				connection.Execute(sql, new { type }, commandType: CommandType.Text);
		}

		public void RemoveAll(long userId)
		{
			const string sql = "DELETE FROM [dbo].[UserFavorites] WHERE [UserId]=@UserId;";

			using (var connection = GetConnection())
				connection.Execute(sql, new { UserId = userId }, commandType: CommandType.Text);
		}

		public void RemoveAll(long userId, FavoriteTypes type)
		{
			const string sql = "DELETE FROM [dbo].[UserFavorites] WHERE [UserId]=@UserId AND [Type]=@type;";

			using (var connection = GetConnection())
				connection.Execute(sql, new { UserId = userId, type }, commandType: CommandType.Text);
		}

		/// <summary>
		/// The rows are read with NOLOCK, so a result can include rows from writes that have not
		/// yet committed.
		/// </summary>
		public List<UserFavorite> Get(long userId, FavoriteTypes type)
		{
			const string sql = @"SELECT [Id]
					  ,[EntityId]
					  ,[Type]
					  ,[UserId]
					  ,[Timestamp]
				  FROM [dbo].[UserFavorites] with(nolock) where [UserId]=@userId AND [Type]=@type";
			using (var connection = GetConnection())
				return connection.Query<UserFavorite>(sql, new { userId, type }, 
                commandType: CommandType.Text).ToList();
		}
		public List<UserFavorite> Get(long userId)
		{
			const string sql = @"SELECT [Id]
					  ,[EntityId]
					  ,[Type]
					  ,[UserId]
					  ,[Timestamp]
				  FROM [dbo].[UserFavorites] with(nolock) where [UserId]=@userId";
			using (var connection = GetConnection())
				return connection.Query<UserFavorite>(sql, new { userId }, commandType: CommandType.Text).ToList();
		}

	}
}
