/*
 * Stores user interests as name and hash pairs. The hash is taken from a normalised name, so names
 * that differ only in case or surrounding spaces map to one row. Save reuses an existing row with
 * the same hash, and lookups go by Id list, by hashed name or by name prefix.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Common.Extensions;
using TORTELIO.Storage.Server.Contracts.Chat.Repositories;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.Helpers;

namespace TORTELIO.Storage.Server.Dal.Impl.Chats
{
	public sealed class UserInterestsRepository : RepositoryBase, IUserInterestsRepository
	{
		public UserInterestsRepository() : base(ConstsRepositories.R7StorageServerConnection)
		{
		}

		public UserInterest Save(UserInterest item)
		{
			var name = item.Name;
			// A hash already set on the item is kept; otherwise it is derived from the name.
			if (string.IsNullOrEmpty(item.Hash))
				item.Hash = GetHash(name);
			//If a new post
			string sql = @"INSERT INTO [dbo].[UserInterests]
           ([Name]
           ,[Hash])
			 SELECT 
           @Name
           ,@Hash WHERE NOT EXISTS(SELECT TOP 1 1 fROM [dbo].[UserInterests] with(nolock) where [Hash]=@Hash); SELECT TOP 1 Id fROM [dbo].[UserInterests] with(nolock) where [Hash]=@Hash";
			// The batch inserts only when no row has this hash, then selects the Id by hash, so
			// ExecuteScalar returns either the existing Id or the new one. For example, saving
			// "Music" when "music" already exists inserts nothing and returns the old Id.
			using (IDbConnection db = GetConnection())
				item.Id = db.ExecuteScalar<long>(sql, new { item.Hash, Name = name });

			return item;
		}
		/// <summary>
		/// Lower-cases with the invariant culture, trims only space characters, then applies the
		/// GetSha1Hash extension. A null name gives a null hash.
		/// </summary>
		private static string GetHash(string itemName)
		{
			//IMPORTANT: Keep algorithm similar to client
			return itemName?.ToLowerInvariant().Trim(' ').GetSha1Hash();
		}
		public List<UserInterest> Get(List<long> ids)
		{
			if (!ids.FastAny())
				return new List<UserInterest>();

			// The ids are joined as numbers into the IN list; for example, [3, 7] gives in(3,7).
			var sql = @"SELECT [Id]
		      ,[Name]
		      ,[Hash]
		      ,[Timestamp]
		  FROM [dbo].[UserInterests] with(nolock) where [Id] in(" + string.Join(",", ids) + ")";
			using (IDbConnection db = GetConnection())
				return db.Query<UserInterest>(sql).ToList();
		}

		public List<UserInterest> Get(string name)
		{
			var sql = @"SELECT [Id]
		      ,[Name]
		      ,[Hash]
		      ,[Timestamp]
		  FROM [dbo].[UserInterests] where [Hash]=@hash";
			using (IDbConnection db = GetConnection())
				return db.Query<UserInterest>(sql, new { hash = GetHash(name) }).ToList();
		}
		public List<UserInterest> GetLike(string name)
		{
			// Matches names by prefix and caps the result at 20 rows. A null or empty name drops
			// the filter, which returns up to 20 rows of any name.
			string whereAND = " where [name]  like @name+'%'";
			if (string.IsNullOrEmpty(name))
				whereAND = string.Empty;

			var sql = @"SELECT TOP(20) [Id]
		      ,[Name]
		      ,[Hash]
		      ,[Timestamp]
		  FROM [dbo].[UserInterests] " + whereAND;
			using (IDbConnection db = GetConnection())
				return db.Query<UserInterest>(sql, new { name }).ToList();
		}
	}
}
